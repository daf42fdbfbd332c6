/*
 * The field's grass: a renderer attached under the site that draws blades over the grass site
 * maps (density, hex state, clearings) with compute culling on the GPU. The stand-in of the engine
 * draws nothing, so what lives here is the renderer's state: whether grass is on, whether the
 * meadow look is active, its settings tuned at run time (motion-vector reach, the photoreal near
 * level), hiding for benchmarks, the overflow and instance counts its draws report, and the
 * density the maps give at a point. Active is the renderer of the site being played.
 */
using Torlavex.Ground;
using UnityEngine;

namespace Torlavex.Grass
{
    public sealed class GrassRenderer : MonoBehaviour
    {
        /// <summary>Grass is drawn unless -grass off.</summary>
        public static bool Enabled => LaunchArguments.Value("-grass") != "off";

        /// <summary>The meadow look (long strands over the field) is active when grass is on, the
        /// ground profile enables it and -grassMeadow is not off.</summary>
        public static bool MeadowActive => Enabled && GroundProfile.Current.meadow.enabled
            && LaunchArguments.Value("-grassMeadow") != "off";

        /// <summary>The grass mode in force, for benchmark records: meadow or tufts.</summary>
        public static string ActiveMeadowModeName => MeadowActive ? "meadow" : "tufts";

        /// <summary>Grass blades cast shadows unless -grassShadows off; the weed floor is then drawn
        /// by the blades instead of the ground.</summary>
        public static bool CastShadows => LaunchArguments.Value("-grassShadows") != "off";

        /// <summary>How far a lawn blade leans out, as a share of its height.</summary>
        public const float LawnSpread = 0.5f;

        /// <summary>Distance (m) within which grass writes motion vectors; 0 turns them off.</summary>
        public static float MotionReach { get; set; } = 40f;

        /// <summary>Turns the photoreal near level of the blades off.</summary>
        public static bool NearOff { get; set; }

        /// <summary>Map reads checked against a full read, how many differed, and the full reads
        /// made on a worker; for the renderer report.</summary>
        public static long ReadChecks, ReadMismatches, FullReads;

        /// <summary>The renderer of the site in play; null before one attaches.</summary>
        public static GrassRenderer Active { get; private set; }

        /// <summary>The maps the grass is drawn over; null until they are prepared.</summary>
        public GrassSiteMaps Maps { get; set; }

        /// <summary>Hidden grass is not drawn (benchmarks compare frames with and without it).</summary>
        public bool Hidden { get; set; }

        int overflow, overflowFrames;
        uint[] instanceCounts = new uint[0];

        /// <summary>Attaches the grass under the site, over the site's prepared maps.</summary>
        public static GrassRenderer Attach(SiteBootstrap bootstrap)
        {
            var holder = new GameObject("Grass");
            holder.transform.SetParent(bootstrap.transform, false);
            var grass = holder.AddComponent<GrassRenderer>();
            var maps = bootstrap.GrassMaps;
            if (maps != null && maps.IsCompleted && maps.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                grass.Maps = maps.Result;
            Active = grass;
            return grass;
        }

        /// <summary>The grass density the maps give at a point; 0 without maps.</summary>
        public int DensityAt(float x, float z) => Maps != null ? Maps.DensityAt(x, z) : 0;

        /// <summary>Starts counting overflow afresh.</summary>
        public void ResetOverflow()
        {
            overflow = 0;
            overflowFrames = 0;
        }

        /// <summary>Blades that did not fit the draw buffers since the reset, and in how many frames.</summary>
        public (int overflow, int frames) ReadOverflow() => (overflow, overflowFrames);

        /// <summary>The blades drawn last frame, per detail level.</summary>
        public uint[] LastInstanceCounts() => (uint[])instanceCounts.Clone();

        void OnDestroy()
        {
            if (Active == this) Active = null;
        }
    }
}
