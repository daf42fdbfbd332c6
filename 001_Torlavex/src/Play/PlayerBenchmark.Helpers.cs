/*
 * Holds the benchmark's numeric helpers and two run-time collectors. ItemCheck takes each
 * completed job item, records its predicted cell summary from the viewed world on the next frame,
 * and settles it once the confirmed world has simulated past the item's completion time. GpuTimes
 * drains the GPU durations that FrameTimingManager has delivered since the previous call. The
 * time-lapse helpers validate the mode and size arguments, then apply a mode's fix settings to
 * ShotCamera. They count what the renderers drew, read a render target back and compare a shot
 * with the main view. ApplyLapseSettings and RestoreLapseSettings must be called in pairs around
 * each shot.
 */
using System.Linq;

namespace Torlavex.Play
{
    public sealed partial class PlayerBenchmark : UnityEngine.MonoBehaviour
    {
        private static readonly string[] CeilingBins =
            { "lod0", "lod1", "lod2", "lod3", "impostor" };

        /// <summary>-benchmarkTimelapse's base modes.</summary>
        private static readonly string[] LapseModes = { "update", "late", "swap", "fix" };

        /// <summary>A list's median (sorting it in place), or NaN when it is empty.</summary>
        internal static double Median( System.Collections.Generic.List<double> values )
        {
            // An empty list gives NaN, while LapseMedian gives 0; callers can't treat the two the
            // same way.
            if( values.Count == 0 ) return double.NaN;
            values.Sort();
            // For an even count this takes the upper of the two middle values: sorted {1, 2, 3, 9}
            // gives index 2, which is 3, not 2.5.
            return values[values.Count / 2];
        }

        /// <summary>One still image's difference from another.</summary>
        internal static Newtonsoft.Json.Linq.JObject ImageDifference(
            UnityEngine.Color32[] x,
            UnityEngine.Color32[] y )
        {
            // The loop reads y at every index of x, so y must be at least as long as x. Alpha is
            // ignored. An empty x makes the double divisions 0/0, so the three rounded ratios come
            // out NaN.
            long sum = 0, over = 0, differing = 0;
            int maximum = 0;
            for( int i = 0; i < x.Length; i++ )
            {
                // d is the pixel's largest channel difference. For (10,20,30) against (12,20,19)
                // the channel differences are 2, 0 and 11, so d is 11. The pixel counts as
                // differing and as over 8, and sum grows by 13.
                int d = System.Math.Max(
                    System.Math.Abs( x[i].r - y[i].r ),
                    System.Math.Max(
                        System.Math.Abs( x[i].g - y[i].g ),
                        System.Math.Abs( x[i].b - y[i].b ) ) );
                sum += System.Math.Abs( x[i].r - y[i].r )
                    + System.Math.Abs( x[i].g - y[i].g ) + System.Math.Abs( x[i].b - y[i].b );
                if( d > 0 ) ++differing;
                if( d > 8 ) ++over;
                maximum = System.Math.Max( maximum, d );
            }
            return new Newtonsoft.Json.Linq.JObject {
                ["meanAbs"] = System.Math.Round( sum / ( 3.0 * x.Length ), 4 ),
                ["differingPercent"] =
                    System.Math.Round( 100.0 * differing / x.Length, 3 ),
                ["over8Percent"]     = System.Math.Round( 100.0 * over / x.Length, 3 ),
                ["max"]              = maximum };
        }

        /// <summary>"part over whole" as a percentage with one decimal; "-" when whole isn't positive.</summary>
        internal static string Percentage( long part, long whole ) =>
            whole <= 0 ? "-" : string.Format( "{0:0.0} %", 100.0 * part / whole );

        /// <summary>
        /// Per completed job item: the item's cell summary in the viewed world is compared with the
        /// confirmed world's once the authority has simulated past the item's completion; a summary
        /// that changed in the viewed world meanwhile counts as a flicker.
        /// </summary>
        private sealed class ItemCheck
        {
            /// <summary>
            /// Predicted stays null until the first Frame after Completed; Frame fills it in from
            /// the viewed world at that point. Changes counts the frames on which the viewed
            /// summary differed from Predicted.
            /// </summary>
            private sealed class Item { public string Hex; public long At; public string Predicted; public int Changes; public bool Seeds; }
            private readonly System.Collections.Generic.List<Item> waiting = new System.Collections.Generic.List<Item>();
            private readonly System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> mismatches =
                new System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>();
            /// <summary>
            /// The counters only grow. completed counts every Completed call, while confirmed,
            /// matched and flickers count items that Frame has settled.
            /// </summary>
            private int completed, confirmed, matched, flickers;
            private Newtonsoft.Json.Linq.JObject lastShown;
            private bool seeds;
            /// <summary>
            /// Milliseconds items were shown after their completion time: the worst, the worst change
            /// from one item to the next, and the worst mean over the items of half a second.
            /// </summary>
            public long Deadline, Worst, HalfSecondWorst;
            private long? lastLate;
            private readonly System.Collections.Generic.Queue<(float At, long Late)> recent =
                new System.Collections.Generic.Queue<(float At, long Late)>();

            private void Late( long ms )
            {
                Deadline = System.Math.Max( Deadline, ms );
                if( lastLate.HasValue ) Worst = System.Math.Max( Worst, System.Math.Abs( ms - lastLate.Value ) );
                lastLate = ms;
                float now = UnityEngine.Time.realtimeSinceStartup;
                recent.Enqueue( (now, ms) );
                while( recent.Peek().At < now - 0.5f ) recent.Dequeue();
                HalfSecondWorst = System.Math.Max( HalfSecondWorst, (long)recent.Average( r => r.Late ) );
            }

            /// <summary>
            /// One item is queued per call. The item's hex is the first one ItemHexes yields, and
            /// LINQ First throws if there are none.
            /// </summary>
            public void Completed( JobHandle handle, int index )
            {
                ++completed;
                // Each item keeps its own verb's flag, and Frame sets seeds from it before
                // building that item's summaries.
                waiting.Add( new Item {
                    Seeds = handle.Verb == JobVerb.Collect,
                    Hex = JobSchedule.ItemHexes( handle.Record, index, handle.Owner.Site ).First(),
                    At = JobSchedule.ItemCompletesAt( handle.Record, index ) } );
            }

            private string Summary( Newtonsoft.Json.Linq.JObject world, Torlavex.World.SiteData site, string hex )
            {
                var plant = Torlavex.Net.WorldCells.Hex( world, hex );
                var entries = SiteRules.Entries( plant );
                // Each entry becomes "id/species", plus "/seeds" for Collect jobs with a missing
                // count written as 0. Ordinal sorting makes the string independent of entry order,
                // so two worlds with the same entries produce equal summaries.
                string ids = string.Join( ",", entries.Select( e => (string)e.Item2["id"] + "/" + (string)e.Item2["species"]
                    + (seeds ? "/" + ((long?)e.Item2["seeds"] ?? 0) : "") ).OrderBy( x => x, System.StringComparer.Ordinal ) );
                // Wild cover is listed only for hexes the site indexes; other hexes get an empty
                // field.
                string wild = site.CellsByIndex.TryGetValue( hex, out var cell )
                    ? string.Join( ",", GroundCoverSlots.WildCover( cell, plant ).Select( w => w.Species ).OrderBy( x => x, System.StringComparer.Ordinal ) )
                    : "";
                var harvests = world?["wildHarvests"]?[hex] is Newtonsoft.Json.Linq.JObject harvest
                    ? string.Join( ",", harvest.Properties().Select( p => p.Name ).OrderBy( x => x, System.StringComparer.Ordinal ) ) : "";
                // A result looks like "a/oak|f=True|w=fern|h=berries". A missing plant object
                // formats f as False.
                return string.Format( "{0}|f={1}|w={2}|h={3}",
                    ids, (bool?)plant?["fertilized"] == true, wild, harvests );
            }

            public void Frame( SiteController controller )
            {
                var viewed = controller.World;
                var confirmedWorld = controller.ConfirmedWorld;
                // A missing confirmed world or simulatedAt gives long.MinValue, which no item's
                // completion time can reach, so nothing settles until the authority reports.
                long authorityAt = (long?)confirmedWorld?["simulatedAt"] ?? long.MinValue;
                var site = controller.Site;
                // A change is detected by object identity only: the viewed world counts as changed
                // when the controller hands out a different object.
                bool shownChanged = !ReferenceEquals( viewed, lastShown );
                lastShown = viewed;
                // Walking backwards lets RemoveAt drop the current item without skipping the next
                // one.
                for( int i = waiting.Count - 1; i >= 0; --i )
                {
                    var item = waiting[i];
                    seeds = item.Seeds;
                    // An item's first frame only records the prediction, even if the authority is
                    // already past its completion time. Settling starts on the following frame.
                    if( item.Predicted == null ) { Late( controller.ServerNowMs - item.At ); item.Predicted = Summary( viewed, site, item.Hex ); continue; }
                    if( authorityAt >= item.At )
                    {
                        ++confirmed;
                        string real = Summary( confirmedWorld, site, item.Hex );
                        // Mismatch details are kept only while fewer than Stride are stored, but
                        // every confirmed item still counts toward confirmed and matched.
                        if( real == item.Predicted ) ++matched;
                        else if( mismatches.Count < Stride ) mismatches.Add( new Newtonsoft.Json.Linq.JObject {
                            ["hex"] = item.Hex, ["predicted"] = item.Predicted, ["authority"] = real } );
                        // An item flickered if the viewed summary ever differed from its
                        // prediction before it was confirmed, whatever the final match result.
                        if( item.Changes > 0 ) ++flickers;
                        waiting.RemoveAt( i );
                    }
                    else if( shownChanged && Summary( viewed, site, item.Hex ) != item.Predicted ) ++item.Changes;
                }
            }

            public Newtonsoft.Json.Linq.JObject Report() => new Newtonsoft.Json.Linq.JObject {
                ["completed"] = completed, ["confirmed"] = confirmed, ["matched"] = matched,
                ["flickered"] = flickers,
                ["mismatches"] = new Newtonsoft.Json.Linq.JArray( mismatches ) };
        }

        // The GPU's own frame times: FrameTimingManager delivers completed frames' GPU duration
        // some frames late, so each call takes only the frames newer than the last one taken.
        private sealed class GpuTimes
        {
            /// <summary>
            /// At most 16 timings are taken per call, so frames delivered beyond that between calls
            /// are never seen.
            /// </summary>
            private readonly UnityEngine.FrameTiming[] batch = new UnityEngine.FrameTiming[16];
            private ulong last;

            public void Take( System.Collections.Generic.List<double> into )
            {
                UnityEngine.FrameTimingManager.CaptureFrameTimings();
                uint n = UnityEngine.FrameTimingManager.GetLatestTimings( (uint)batch.Length, batch );
                // The batch is walked from its last filled entry back to its first. A frame whose
                // start timestamp is not newer than last is skipped, so no frame is collected
                // twice across calls.
                for( int i = (int)n - 1; i >= 0; --i )
                {
                    if( batch[i].frameStartTimestamp <= last ) continue;
                    last = batch[i].frameStartTimestamp;
                    // A null list still advances last, which drops the pending frames.
                    // Non-positive GPU times are not collected.
                    if( into != null && batch[i].gpuFrameTime > 0 ) into.Add( batch[i].gpuFrameTime );
                }
            }
        }

        /// <summary>
        /// Holds ShadowScale, Cascades and CloudSteps as ApplyLapseSettings found them. It starts
        /// as zeros, which is what RestoreLapseSettings writes back if called before any Apply.
        /// </summary>
        private static (float A, int B, int C) lapseSaved;

        private static double LapseMedian( System.Collections.Generic.List<double> values )
        {
            // Unlike Median, this returns 0 on empty and sorts a copy, so the caller's list keeps
            // its order.
            if( values.Count == 0 ) return 0;
            var sorted = values.OrderBy( v => v ).ToList();
            return sorted[sorted.Count / 2];
        }

        /// <summary>The mode name before its first "/KEY=NUMBER" fix setting.</summary>
        private static string LapseBase( string mode ) => mode.Split( '/' )[0];

        /// <summary>
        /// The fix settings a mode names, throwing on one the timelapse cannot fix.
        /// </summary>
        private static System.Collections.Generic.List<(string Key, float Value)> LapseSettings( string mode )
        {
            var settings = new System.Collections.Generic.List<(string Key, float Value)>();
            // "swap/shadow=0.5/clouds=4" yields (shadow, 0.5) and (clouds, 4). A mode with no
            // slash yields an empty list, and a duplicate key is kept twice, so the later value
            // wins when applied.
            foreach( var part in mode.Split( '/' ).Skip( 1 ) )
            {
                var pair = part.Split( '=' );
                // Numbers parse with the invariant culture, so "0.5" is accepted on any machine
                // locale and "0,5" is rejected.
                if( pair.Length != 2
                    || !float.TryParse( pair[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float value ) )
                    throw new System.ArgumentException( "a fix setting is KEY=NUMBER, not " + part );
                switch( pair[0] )
                {
                    case "shadow" or "cascades" or "clouds": break;
                    default: throw new System.ArgumentException(
                        "fix settings are shadow, cascades and clouds; not " + pair[0] );
                }
                settings.Add( (pair[0], value) );
            }
            return settings;
        }

        /// <summary>
        /// The -benchmarkTimelapse arguments' own cross-validation, in order: a malformed mode, then a
        /// malformed or out-of-range size. Null when all resolve.
        /// </summary>
        private static string LapseArgumentsError( System.Collections.Generic.IEnumerable<string> modes,
            string sizes, out System.Collections.Generic.List<(int W, int H)> resolved )
        {
            resolved = new System.Collections.Generic.List<(int W, int H)>();
            // Only the settings are checked; the base mode name before the first slash is not
            // compared with any list here.
            try { foreach( var mode in modes ) LapseSettings( mode ); }
            catch( System.ArgumentException bad ) { return "-benchmarkTimelapseModes: " + bad.Message; }
            // NumberStyles.None rejects signs and spaces, and the separator must be a lowercase x.
            // "1920x1080" passes, while "1920X1080", " 640x480" and "8x8" return errors. An empty
            // sizes string splits into one empty entry and fails.
            foreach( var entry in sizes.Split( ',' ) )
            {
                var pair = entry.Split( 'x' );
                if( pair.Length != 2
                    || !int.TryParse( pair[0], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out int w )
                    || !int.TryParse( pair[1], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out int h )
                    || w < 16 || h < 16
                    || w > 8192 || h > 8192 )
                    return "-benchmarkTimelapseSizes takes WxH sizes from 16 to 8192, comma-separated; not " + entry;
                // On an error, resolved keeps the sizes that parsed before the bad one, so callers
                // should use it only when the result is null.
                resolved.Add( (w, h) );
            }
            return null;
        }

        /// <summary>
        /// Saves the current shot settings, applies a mode's fix settings and records the settings in
        /// effect into the run.
        /// </summary>
        private static void ApplyLapseSettings( string mode, Newtonsoft.Json.Linq.JObject run )
        {
            // The save happens before anything is applied. Two Applies without a Restore between
            // them would save the first mode's values and lose the originals.
            lapseSaved = (Torlavex.World.ShotCamera.ShadowScale, Torlavex.World.ShotCamera.Cascades,
                Torlavex.World.ShotCamera.CloudSteps);
            foreach( var found in LapseSettings( mode ) )
                switch( found.Key )
                {
                    case "shadow": Torlavex.World.ShotCamera.ShadowScale = found.Value; break;
                    // The value is truncated, so cascades=2.7 sets 2. Shadow scale is taken
                    // unchecked.
                    case "cascades": Torlavex.World.ShotCamera.Cascades = (int)found.Value; break;
                    // Clouds are clamped to 1..16: clouds=40 sets 16 and clouds=0 sets 1.
                    case "clouds": Torlavex.World.ShotCamera.CloudSteps =
                        UnityEngine.Mathf.Clamp( (int)found.Value, 1, 16 ); break;
                }
            // The run records the values in effect after applying, including the ones the mode
            // left unchanged.
            run["shadowScale"] = Torlavex.World.ShotCamera.ShadowScale;
            run["cascades"] = Torlavex.World.ShotCamera.Cascades;
            run["cloudSteps"] = Torlavex.World.ShotCamera.CloudSteps;
        }

        /// <summary>
        /// What drew in the views: grass instances, rock counts (every fourth count left out) and
        /// vegetation per level.
        /// </summary>
        private static (long Grass, long Rocks, int[] Vegetation) LapseDrawn()
        {
            long grass = 0, rock = 0;
            // A renderer that isn't active contributes 0, so a missing renderer looks the same as
            // one that drew nothing.
            if( Torlavex.Grass.GrassRenderer.Active is { } r )
                foreach( uint count in r.LastInstanceCounts() ) grass += count;
            if( Torlavex.Ground.RockRenderer.Active is { } o )
            {
                var counts = o.LastCounts();
                // Every index with i % 4 == 3 is skipped: for eight counts, indices 3 and 7 are
                // left out of the total.
                for( int i = 0, kinds = 4; i < counts.Length; i++ ) if( i % kinds != kinds - 1 ) rock += counts[i];
            }
            return (grass, rock, Torlavex.Vegetation.VegetationRenderer.LastLevelCounts());
        }

        /// <summary>
        /// A render target's pixels, read back on the CPU through a temporary texture.
        /// </summary>
        private static byte[] LapsePixels( UnityEngine.RenderTexture target )
        {
            var copy = new UnityEngine.Texture2D( target.width, target.height,
                UnityEngine.TextureFormat.RGBA32, false );
            // ReadPixels reads from RenderTexture.active, so the target is made active for the
            // read and the previous one is put back afterwards.
            var previous = UnityEngine.RenderTexture.active;
            UnityEngine.RenderTexture.active = target;
            copy.ReadPixels( new UnityEngine.Rect( 0, 0, target.width, target.height ), 0, 0 );
            UnityEngine.RenderTexture.active = previous;
            // RGBA32 gives four bytes per pixel, which is the stride LapseCheck walks.
            byte[] pixels = copy.GetRawTextureData();
            UnityEngine.Object.Destroy( copy );
            return pixels;
        }

        /// <summary>
        /// Checks a shot against the main view's render: the shot must draw at least half the main
        /// view's grass, rocks and first non-empty vegetation level, and no more pink pixels than a
        /// small allowance over the main view's.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject LapseCheck( (long Grass, long Rocks, int[] Vegetation) shot,
            (long Grass, long Rocks, int[] Vegetation) main, byte[] shotPixels, byte[] mainPixels, int w, int h )
        {
            // A pixel is pink when both red and blue exceed green by more than 40, for example
            // (200, 100, 180).
            bool Pink( byte[] p, int n ) => p[n] > p[n + 1] + 40 && p[n + 2] > p[n + 1] + 40;
            long sum = 0;
            int pinkShot = 0, pinkMain = 0;
            // The loop stops at the shorter buffer, but the mean below divides by w*h, so both
            // buffers are expected to hold w*h RGBA pixels.
            for( int i = 0; i + 3 < shotPixels.Length && i + 3 < mainPixels.Length; i += 4 )
            {
                sum += System.Math.Abs( shotPixels[i] - mainPixels[i] )
                    + System.Math.Abs( shotPixels[i + 1] - mainPixels[i + 1] )
                    + System.Math.Abs( shotPixels[i + 2] - mainPixels[i + 2] );
                if( Pink( shotPixels, i ) ) ++pinkShot;
                if( Pink( mainPixels, i ) ) ++pinkMain;
            }
            double meanDifference = sum / ( 3.0 * w * h );
            // A zero main count always passes. Otherwise the shot needs at least half: a main
            // count of 1000 needs 500 or more.
            bool grassOk = main.Grass == 0 || shot.Grass * 2 >= main.Grass;
            bool rocksOk = main.Rocks == 0 || shot.Rocks * 2 >= main.Rocks;
            // Only the first level with a positive main count is compared, and shot.Vegetation
            // must have an entry at that index.
            int tier = System.Array.FindIndex( main.Vegetation, count => count > 0 );
            bool levelOk = tier < 0 || shot.Vegetation[tier] * 2 >= main.Vegetation[tier];
            // The allowance uses integer division: 1920x1080 gives 2073600 / 10000 = 207 extra
            // pink pixels, and sizes under 10000 pixels allow none.
            bool pinkOk = pinkShot <= pinkMain + w * h / 10000;
            bool passed = grassOk && rocksOk && levelOk && pinkOk;
            var check = new Newtonsoft.Json.Linq.JObject {
                ["passed"] = passed, ["size"] = $"{w}x{h}",
                ["grass"] = new Newtonsoft.Json.Linq.JObject {
                    ["shot"] = shot.Grass, ["main"] = main.Grass, ["ok"] = grassOk },
                ["rocks"] = new Newtonsoft.Json.Linq.JObject {
                    ["shot"] = shot.Rocks, ["main"] = main.Rocks, ["ok"] = rocksOk },
                ["levels"] = new Newtonsoft.Json.Linq.JObject {
                    ["shot"] = new Newtonsoft.Json.Linq.JArray( shot.Vegetation ),
                    ["main"] = new Newtonsoft.Json.Linq.JArray( main.Vegetation ), ["ok"] = levelOk },
                ["pink"] = new Newtonsoft.Json.Linq.JObject {
                    ["shot"] = pinkShot, ["main"] = pinkMain, ["ok"] = pinkOk },
                ["meanDifference"] = System.Math.Round( meanDifference, 2 ) };
            // The full check object is also logged on one line, whether it passed or failed.
            UnityEngine.Debug.Log( "Time-lapse test: check " + ( passed ? "PASSED" : "FAILED" ) + " "
                + check.ToString( Newtonsoft.Json.Formatting.None ) );
            return check;
        }

        private static void RestoreLapseSettings()
        {
            // The setters receive exactly the saved values, including clamped clouds and truncated
            // cascades from before the Apply.
            var saved = lapseSaved;
            Torlavex.World.ShotCamera.ShadowScale = saved.A;
            Torlavex.World.ShotCamera.Cascades = saved.B;
            Torlavex.World.ShotCamera.CloudSteps = saved.C;
        }
    }
}
