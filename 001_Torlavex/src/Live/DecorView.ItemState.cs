/*
 * Holds the per-decoration state, record parsing and ghost queries used by DecorView, along with
 * its shared caches and shader property IDs. Each record's JSON is turned into a flat Fields
 * value, optionally read ahead into RecordRead and ReadyWorld sets, and then kept in Item objects,
 * which are looked up through Key(cell, n). The ghost and item bounds queries only count objects
 * that are active, and they measure them from their enabled renderers. ClipToPlane is a geometric
 * helper that narrows a ray interval against one plane at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.World;
using Object = UnityEngine.Object;
using UnityEngine;

namespace Torlavex.Live
{
    public sealed partial class DecorView : IDecorView, SceneScan.IBulk
    {
        /// <summary>
        /// Runtime-settable switch that starts true unless the -decorFoundations launch argument
        /// reads exactly "off".
        /// </summary>
        public static bool Foundations { get; set; } = LaunchArguments.Value("-decorFoundations") != "off";

        /// <summary>
        /// Mutable state for one shown decoration, found in items under Key(cell, n); HoldBounds
        /// and ItemRoot only use an entry once Placed is set and Root is active in the hierarchy.
        /// </summary>
        private sealed class Item
        {
            public string Key, Cell, Id;
            public string Tree, State, Stump;
            public bool Middle;
            public string Below;
            public float? SpotClearance;
            public BarkShell RideShell;
            public float RideBearing;
            /// <summary>
            /// Stays null until a ride position has been stored.
            /// </summary>
            public (Vector3 at, Quaternion frame, BarkSurface? sky, DecorSeat seat)? RideLast;
            public float RideShare;

            public long? Host;
            public bool OnSoil;
            public bool PotSet;
            public DecorLooks.SpotPlace? SoilPlace;
            public int Spot;
            public JObject LightRecord;
            public GameObject SoilDisc;
            public long N;
            public long PlantedAt;
            public string Species;
            public int PlantStage;
            public int PlantCap;
            public PlantVisual Potted;

            public long? Floor, On;
            public int RecordLiftCm;

            public int LiftCm;
            public int[] Holds;
            public List<Item> Carried;
            public float FadeX, FadeZ;
            public Renderer[] PickParts;
            public bool MovePreview;
            public int Palette, Yaw, Blooms, Variant, Version;
            public bool Wilts;
            public bool Placed;
            public ulong Signature;
            public List<string> Canopies;
            public bool HostSeen;
            public List<Vector2> Outline;
            public Vector3? Cleared;
            public List<Vector2> ClearedFoot;
            public List<Vector3> ClearedCircles;
            public int RockStamp;
            public GameObject Root, Ring;
            public int? TurnYaw;
            public int? Up, UpPreview;
            public int Out;
            public int? OutPreview;
            public int YawFine;
            public int? YawFinePreview;
            public Mesh RootsClose, RootsPlay;
            public float TrunkRing;
            public DecorParts.Part[] Parts;
            public Renderer[] Renderers;
            public DecorPathWalls.Record Wall;
            public DecorPathWalls.OldPiece OldWall;
            public bool OldWallPreview;
            public GameObject Model;
            public int ModelPrefab;
            public ModelLibrary.FlowerModel? FlowerModel;
            public bool Parked;
            /// <summary>Whether the flower is drawn as flower copies rather than by its own renderers.</summary>
            public bool FlowerCopy;
            public bool ModelHeld;
            public bool KeepsModel;
            public (Renderer ren, FlowerSwayArm arm, int hosting)[] SwayParts;
            public float SwayReach;
            public (Vector3 pos, Quaternion rot, CopyWindData? wind)? SwaySet;
            public string Grown;
            public double GrownAt;
            public Decor.Life? Life;
            public string BloomLook;
            public int? FelledUp;
            public string HostStump;
            public Renderer Growth;
            public bool InGrowth;
            public Dictionary<Transform, Vector3> SpraySize;
            public Vector3 Foot;
            public float Radius;
            public long Seen;
            public IReadOnlyList<int> LightColors, RecordLightColors;
            public int RecordTilt, Tilt;
            public float NearY;
            public float FarShift;
            public float SiteX, SiteZ;
            public Transform Foundation;
            /// <summary>
            /// The preview value wins over the stored one whenever it is non-null, so clearing
            /// UpPreview falls back to Up.
            /// </summary>
            public int? UpShown => UpPreview ?? Up;
            public int OutShown => OutPreview ?? Out;
            /// <summary>
            /// Fine yaw is forced to 0 unless the shown Out is positive. For example, with Out 0,
            /// OutPreview 2, YawFinePreview null and YawFine 15, this gives 15, and it gives 0 once
            /// OutPreview is cleared.
            /// </summary>
            public int YawFineShown => OutShown > 0 ? YawFinePreview ?? YawFine : 0;
            /// <summary>
            /// Time fields start at long.MaxValue or long.MinValue rather than 0, so an unset value
            /// is distinguishable from a real stamp.
            /// </summary>
            public long PlantNextAt = long.MaxValue;
            public Renderer[] Plant = Array.Empty<Renderer>();
            public Renderer[] Dots = Array.Empty<Renderer>();
            public Renderer[] FaceRoots = Array.Empty<Renderer>();
            public Renderer[][] Sprays = Array.Empty<Renderer[]>();
            public Dictionary<Transform, Quaternion> SprayRest = new Dictionary<Transform, Quaternion>();
            public long RegrowUntil = long.MinValue;
            public long NextAt = long.MaxValue, ClockAt = long.MinValue;
            public long HostFallAt = long.MaxValue;
            /// <summary>
            /// GrowthSet and HeldAge start as NaN to mark them unset; any ordered comparison with
            /// NaN is false.
            /// </summary>
            public double GrowthSet = double.NaN;
            public float HeldAge = float.NaN;
            public Vector3 ModelScale = Vector3.one;
            public float Size = 1f;
            public float SwaySize = 1f;
            /// <summary>
            /// Arrays start empty rather than null, so they can be looped over before they are
            /// filled.
            /// </summary>
            public int[] LightSlots = Array.Empty<int>();
            public readonly List<Transform> Heads = new List<Transform>();
            public int StandingAt = -1;
        }

        /// <summary>
        /// Tallies for one apply pass. ToString prints them out of field order: Read before Hexes,
        /// Ready as records "read on a worker", and Made last.
        /// </summary>
        public struct ApplyCounts
        {
            public int Hexes, Read, Same, SameLeaf, Items, Made, Ready;
            public override string ToString()
                => string.Format("{0} of {1} hexes read ({2} from the entry of their last apply, {3} more from its leaf), " +
                    "{4} records ({5} read on a worker), {6} items made", Read, Hexes, Same, SameLeaf, Items, Ready, Made);
        }

        /// <summary>
        /// Carries a world JObject together with stamps, hex and item indices, a frame and tick
        /// count, and the list of hex names; Soil starts at -1 rather than 0.
        /// </summary>
        private sealed class Spread
        {
            public JObject World;
            public long T, Stamp;
            public int Hex, Item, Frames;
            public int Ready;
            public long Ticks;
            public readonly List<string> Hexes = new List<string>();
            public int Soil = -1;
        }

        /// <summary>
        /// Records of one hex, already read into RecordRead form.
        /// </summary>
        private sealed class ReadyHex
        {
            public RecordRead[] Records;
        }
        /// <summary>
        /// A read-ahead set for a whole world, with per-hex records keyed by hex name, the species
        /// catalog used, time T and the total record count.
        /// </summary>
        private sealed class ReadyWorld
        {
            public long T;
            public SpeciesCatalog Catalog;
            public Dictionary<string, ReadyHex> Hexes;
            public int Records;
        }

        /// <summary>
        /// Flat copy of the record values that DecorView reads, built only by Of.
        /// </summary>
        private struct Fields
        {
            public string Id, Tree, Stump, Species;
            public int Palette, Yaw, Variant, Spot, Lift;
            public int? Up;
            public int Out, YawFine;
            public long PlantedAt;
            public long? Host, Floor, On, X, Z;
            public bool Middle, Wilts, Sown;
            public float Radius;

            /// <summary>
            /// Reads each field tolerantly, so a wrong JSON type falls back to null, 0 or false
            /// instead of throwing, except for floor and on.
            /// </summary>
            public static Fields Of(JObject record)
            {
                Decor.IsInt(record["palette"], out long palette);
                Decor.IsInt(record["yaw"], out long yaw);
                Decor.IsInt(record["plantedAt"], out long plantedAt);
                Fields f = default;
                f.Id = (string)record["item"];
                f.Palette = (int)palette;
                f.Yaw = (int)yaw;
                f.PlantedAt = plantedAt;
                f.Up = Decor.IsInt(record["up"], out long up) ? (int)up : (int?)null;
                // Out keeps only positive integers; a stored -3 or a non-integer becomes 0.
                f.Out = Decor.IsInt(record["out"], out long outward) && outward > 0 ? (int)outward : 0;
                f.YawFine = OrchidBearing.YawFineOf(record);
                // Tree, stump and species are taken only when the token is a JSON string, so a
                // number there yields null rather than its text.
                f.Tree = record["tree"]?.Type == JTokenType.String ? (string)record["tree"] : null;
                f.Stump = record["stump"]?.Type == JTokenType.String ? (string)record["stump"] : null;
                f.Species = record["species"]?.Type == JTokenType.String ? (string)record["species"] : null;
                // Middle and Wilts are true only for a JSON boolean true; the string "true" gives
                // false.
                f.Middle = record["middle"]?.Type == JTokenType.Boolean && (bool)record["middle"];
                f.Host = Decor.IsInt(record["host"], out long host) ? host : (long?)null;
                f.Spot = Decor.IsInt(record["spot"], out long spot) ? (int)spot : 0;
                f.Wilts = record["wilts"]?.Type == JTokenType.Boolean && (bool)record["wilts"];
                // Variant is kept only in 1..15; 0, 16 or a negative value becomes 0.
                f.Variant = Decor.IsInt(record["variant"], out long variant) && variant > 0 && variant < 16 ? (int)variant : 0;
                f.X = Decor.IsInt(record["x"], out long x) ? x : (long?)null;
                f.Z = Decor.IsInt(record["z"], out long z) ? z : (long?)null;
                // Floor and on use Newtonsoft's explicit nullable conversion instead of IsInt, so
                // a missing or null token gives null, while a value that cannot be converted to a
                // number throws.
                f.Floor = (long?)record["floor"];
                f.On = (long?)record["on"];
                // A missing or non-integer lift reads as 0.
                f.Lift = Decor.IsInt(record["lift"], out long lift) ? (int)lift : 0;
                f.Sown = Decor.Sown(record);
                f.Radius = RingRadius(record);
                return f;
            }
        }

        /// <summary>
        /// One record read ahead of applying it: its fields, signature, derived growth and life
        /// values, and Index, its position among the hex's records.
        /// </summary>
        private struct RecordRead
        {
            public long N;
            public ulong Signature;
            public Fields Fields;
            public bool Flower;
            public string Next;
            public string Bloom;
            public string Grown;
            public Decor.Life? Life;
            public long RegrowUntil;
            public long HostFallAt;
            public long GrownAt;
            public int Index;
        }

        /// <summary>
        /// Lights are removed and the ghost is deactivated rather than destroyed. The ghost plant
        /// is destroyed, and its reference and species are cleared together so that neither points
        /// at a destroyed plant.
        /// </summary>
        public void HideGhost()
        {
            RemoveGhostLights();
            if (ghost != null) ghost.SetActive(false);
            ghostPlant?.Destroy(); ghostPlant = null; ghostSpecies = null;
        }

        public bool GhostShown => ghost != null && ghost.activeSelf;
        /// <summary>
        /// Gives null whenever the ghost is missing or inactive, matching GhostShown.
        /// </summary>
        public Transform GhostRoot => ghost != null && ghost.activeSelf ? ghost.transform : null;

        public Bounds? GhostBounds() => GhostShown ? BoundsOf(ghost) : (Bounds?)null;

        /// <summary>
        /// Gives null for an unknown key, an item not yet placed, or a root that is missing or
        /// inactive in the hierarchy.
        /// </summary>
        public Bounds? HoldBounds(string cell, long n)
        {
            if (!items.TryGetValue(Key(cell, n), out Item q) || !q.Placed
                || q.Root == null || !q.Root.activeInHierarchy) return null;
            return BoundsOf(q.Root);
        }

        /// <summary>
        /// Uses the same conditions as HoldBounds, but returns the root object itself.
        /// </summary>
        public GameObject ItemRoot(string cell, long n)
            => items.TryGetValue(Key(cell, n), out Item q) && q.Placed
                && q.Root != null && q.Root.activeInHierarchy ? q.Root : null;

        /// <summary>
        /// Merges the world bounds of every enabled renderer under root; destroyed (Unity-null) or
        /// disabled ones are skipped. It starts from a nullable value because a default Bounds
        /// would wrongly pull in the origin.
        /// </summary>
        private static Bounds BoundsOf(GameObject root)
        {
            Bounds? b = null;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled) continue;
                if (b.HasValue)
                {
                    // Bounds is a struct and b.Value returns a copy, so the copy is grown and then
                    // assigned back.
                    Bounds grown = b.Value;
                    grown.Encapsulate(r.bounds);
                    b = grown;
                }
                else b = r.bounds;
            }
            // With no usable renderer, a unit cube standing on the root is used. For a root at (2,
            // 0, 3), the centre is (2, 0.5, 3), spanning y 0 to 1.
            return b ?? new Bounds(root.transform.position + 0.5f * Vector3.up, Vector3.one);
        }

        /// <summary>
        /// Property IDs are resolved once per type, so setting shader values later does not look
        /// strings up again.
        /// </summary>
        private static readonly int NightId = Shader.PropertyToID("_TorlavexNight");
        private static readonly int GhostLitId = Shader.PropertyToID("_Lit");
        private static readonly int PlantGrowthId = Shader.PropertyToID("_PlantGrowth");
        private static readonly int PlantGrowthNowId = Shader.PropertyToID("_PlantGrowthNow");
        private static double growthEpoch = double.NaN;
        private static readonly float[] heldAges = HeldAges(LaunchArguments.All);
        /// <summary>
        /// Cache keyed by a mesh and an integer, storing vertex and index arrays.
        /// </summary>
        private static readonly Dictionary<(Mesh, int), (Vector3[] v, int[] t)> pickMeshes
            = new Dictionary<(Mesh, int), (Vector3[], int[])>();
        private static readonly List<Material> pickMaterials = new List<Material>();
        /// <summary>
        /// Meshes recorded here are kept out of the pick mesh cache.
        /// </summary>
        private static readonly HashSet<Mesh> pickUnreadable = new HashSet<Mesh>();
        private static readonly PerfMarker MakeMarker = PerfMarkers.Load("Decor.Make");
        private static readonly PerfMarker ModelMarker = PerfMarkers.Load("Decor.Model");
        private static readonly PerfMarker RingMarker = PerfMarkers.Load("Decor.Ring");
        private static readonly PerfMarker ShowMarker = PerfMarkers.Load("Decor.Show");
        private static readonly PerfMarker HexMarker = PerfMarkers.Load("Decor.Hex");
        private static readonly PerfMarker SoilMarker = PerfMarkers.Load("Decor.Soil");
        private static readonly PerfMarker DropMarker = PerfMarkers.Load("Decor.Drop");
        private static readonly PerfMarker SeatMarker = PerfMarkers.Load("Decor.Seat");
        private static readonly PerfMarker TickSeatMarker = PerfMarkers.Load("Decor.TickSeat");
        private static readonly PerfMarker TickPlaceMarker = PerfMarkers.Load("Decor.TickPlace");
        private static readonly PerfMarker TickFollowMarker = PerfMarkers.Load("Decor.TickFollow");
        private static readonly PerfMarker TickGrowMarker = PerfMarkers.Load("Decor.TickGrow");
        private static readonly PerfMarker TickWiltMarker = PerfMarkers.Load("Decor.TickWilt");

        /// <summary>
        /// On unless -decorPrepare reads exactly "off".
        /// </summary>
        private static readonly bool PrepareOn = LaunchArguments.Value("-decorPrepare") != "off";

        /// <summary>
        /// Compared ordinally, so key case matters.
        /// </summary>
        private static readonly HashSet<string> PlainKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "n", "item", "palette", "variant", "x", "z", "yaw", "plantedAt", "sown", "water",
            "lifeFrom", "wilts", "browsedAt",
        };

        /// <summary>
        /// The order is significant because SignatureIndex maps each name to its position;
        /// inserting a name shifts every later index. A duplicate name would make the ToDictionary
        /// call below throw during type initialisation.
        /// </summary>
        public static readonly IReadOnlyList<string> SignatureFields = new[]
        {
            "item", "palette", "variant", "yaw", "up", "lift", "tilt", "x", "z", "floor", "on",
            "stump", "middle", "host", "spot", "tree", "plantedAt", "wilts", "lightColors", "species",
            "out", "yawFine", "path", "heightCm",
        };
        private static readonly Dictionary<string, int> SignatureIndex =
            SignatureFields.Select((name, place) => (name, place)).ToDictionary(f => f.name, f => f.place, StringComparer.Ordinal);

        private static readonly Color PotSoil = new Color32(58, 42, 30, 255);

        private static readonly Dictionary<int, float> StandLifts = new Dictionary<int, float>();

        private static readonly int SwayHostFootId = Shader.PropertyToID("_SwayHostFoot");
        private static readonly int SwayHostDataId = Shader.PropertyToID("_SwayHostData");
        private static readonly int SwayArmId = Shader.PropertyToID("_SwayArm");
        private static readonly int SwayCurveId = Shader.PropertyToID("_SwayCurve");
        private static readonly int SwayLocalId = Shader.PropertyToID("_SwayLocal");
        private static readonly int SwayHostBranchId = Shader.PropertyToID("_SwayHostBranch");
        private static readonly int SwayHostShapeId = Shader.PropertyToID("_SwayHostShape");
        private static readonly int SwayPadId = Shader.PropertyToID("_SwayPad");
        private static readonly int SwayFlipId = Shader.PropertyToID("_SwayFlip");
        private static readonly Dictionary<string, Material> flowerMaterials =
            new Dictionary<string, Material>(StringComparer.Ordinal);

        private static readonly float[] DecorationSwitches = { 0.25f, 0.06f, 0.0015f };
        private static readonly Dictionary<string, Material> decorationMaterials =
            new Dictionary<string, Material>(StringComparer.Ordinal);
        private static readonly HashSet<string> decorationsMissing = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Color Straw = new Color(0.62f, 0.55f, 0.26f);
        private static readonly Color Brown = new Color(0.36f, 0.24f, 0.12f);
        /// <summary>
        /// On unless -flowerRecords reads exactly "off".
        /// </summary>
        private static readonly bool FlowerRecords = LaunchArguments.Value("-flowerRecords") != "off";

        private static readonly Dictionary<int, bool> growthParts = new Dictionary<int, bool>();

        /// <summary>
        /// A half turn about the vertical axis.
        /// </summary>
        private static readonly Quaternion MountFrame = Quaternion.Euler(0, 180, 0);

        /// <summary>
        /// Narrows the parameter range [min, max] of the line o + t·dir to the side n·p &lt;= d of
        /// one plane, where nDotO and nDotD are n·o and n·dir. Calling it plane by plane clips the
        /// line to a convex region.
        /// </summary>
        internal static bool ClipToPlane(float nDotO, float nDotD, float d, ref float min, ref float max)
        {
            // Near-parallel lines never cross the plane, so the range is kept whole if the origin
            // is inside and rejected if it is outside.
            if (Mathf.Abs(nDotD) < 1e-7f) return nDotO <= d;
            // For example, nDotO 0, nDotD 2 and d 4 give t 2; since the line moves outward, max is
            // lowered to 2 if it was larger.
            float t = (d - nDotO) / nDotD;
            if (nDotD > 0f) { if (t < max) max = t; }
            else if (t > min) min = t;
            // An emptied range (min above max) reports false.
            return min <= max;
        }
    }
}
