/*
 * Plays a footstep sound for each footfall the camera controller reports, matched to the ground
 * under the foot. Attach creates the component, subscribes OnFootDown to FootDown and starts
 * loading every clip. Each footfall is classified by SurfaceAt and counted, then handed to Play,
 * which avoids repeating the last clip and sends it to one of a rotating set of 3D audio sources.
 * Update runs every frame to fade and stop steps that were cut short and to play the delayed
 * second foot of a landing. Footbridges and painted ground are read once, at the first lookup that
 * needs them, and kept for the component's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Ground;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// Footstep sounds for the walking camera. Each footfall is matched to
    /// the surface under it: ground cover, bare earth, rock, paving or
    /// timber. <see cref="SurfaceAt"/> answers which one it is.
    /// </summary>
    public sealed class Footsteps : MonoBehaviour
    {
        /// <summary>
        /// The order of these values is also the index into Names, ClipCounts, Levels, Counts and
        /// lastClip, so all of those must keep the same order.
        /// </summary>
        public enum Surface { Grass, Dirt, Rock, Path, Wood }

        /// <summary>
        /// Clip files are named footstep-{name}-{n} with n running from 1 to the surface's
        /// ClipCounts entry, for example footstep-rock-4 for the last rock clip.
        /// </summary>
        static readonly string[] Names = { "grass", "dirt", "rock", "path", "wood" };

        /// <summary>How many clips each surface has, numbered from 1.</summary>
        public static readonly int[] ClipCounts = { 6, 6, 4, 6, 6 };

        /// <summary>Base volume of each surface.</summary>
        static readonly float[] Levels = { 0.19f, 0.17f, 0.20f, 0.22f, 0.22f };

        /// <summary>How many voices the steps rotate through.</summary>
        const int VoiceCount = 8;

        /// <summary>Within this of a rock the ground is the rock.</summary>
        const float RockReach = 0.05f;

        /// <summary>How long a voice that is cut short fades out.</summary>
        const float CutFade = 0.03f;
        const float ThudPitch = 0.6f;
        const float ThudGain = 0.5f;

        /// <summary>
        /// One generator serves both clip choice and the small random spread in volume and pitch.
        /// </summary>
        readonly System.Random random = new System.Random();
        /// <summary>
        /// Index of the clip played last for each surface; -1 means none has played yet, so any
        /// clip may be chosen.
        /// </summary>
        readonly int[] lastClip = { -1, -1, -1, -1, -1 };
        /// <summary>
        /// Made on the first played step, not at attach, so no audio sources exist until a sound is
        /// actually heard.
        /// </summary>
        AudioSource[] voices;
        /// <summary>
        /// Time each voice must stop by, or 0 when it plays to the end of its clip.
        /// </summary>
        float[] voiceEnds;
        /// <summary>
        /// Volume each voice started at, kept so the fade in Update scales from it rather than from
        /// an already faded value.
        /// </summary>
        float[] voiceVolumes;
        int nextVoice;
        /// <summary>
        /// Clips whose load finished, keyed by file name; loading holds the requests, including
        /// ones still under way.
        /// </summary>
        readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        readonly Dictionary<string, ResourceRequest> loading = new Dictionary<string, ResourceRequest>();

        SiteBootstrap bootstrap;
        SiteController controller;
        PaintedGround painted;
        /// <summary>
        /// Null until the first SurfaceAt that reaches the footbridge check, then loaded once and
        /// reused.
        /// </summary>
        List<SiteGardenFeatures.Footbridge> bridges;

        (float time, Footfall fall, Surface surface, float volume) pending;
        /// <summary>
        /// Only one delayed settle step is held; a new landing before it plays replaces the old
        /// one.
        /// </summary>
        bool hasPending;

        /// <summary>The last footfall heard and the surface it landed on.</summary>
        public (Footfall, Surface)? Last { get; private set; }

        /// <summary>Count footfalls into Last and Counts even while the
        /// sound is off.</summary>
        public bool CountSilent { get; set; }

        /// <summary>Steps played.</summary>
        public int Played { get; private set; }

        /// <summary>How many footfalls landed on each surface.</summary>
        public readonly int[] Counts = new int[5];

        /// <summary>
        /// Subscribes only when the bootstrap has a camera controller; without one the component
        /// never hears a footfall unless OnFootDown is reached some other way.
        /// </summary>
        public static Footsteps Attach(SiteBootstrap bootstrap, SiteController controller)
        {
            var go = new GameObject("Footsteps");
            var self = go.AddComponent<Footsteps>();
            // Passing false keeps the local transform as created, so the object sits at the
            // bootstrap's origin.
            go.transform.SetParent(bootstrap.transform, false);
            self.bootstrap = bootstrap;
            self.controller = controller;
            if (bootstrap.CameraController != null)
                bootstrap.CameraController.FootDown += self.OnFootDown;
            self.Preload();
            return self;
        }

        // Starts loading every clip when the component is attached, so the
        // first step need not wait on the file.
        void Preload()
        {
            // Paths already in loading are skipped, so calling this again never starts a second
            // request for the same clip.
            for (int surface = 0; surface < Names.Length; surface++)
                for (int i = 1; i <= ClipCounts[surface]; i++)
                {
                    var path = $"footstep-{Names[surface]}-{i}";
                    if (!loading.ContainsKey(path))
                        loading[path] = Resources.LoadAsync<AudioClip>("Ambience/" + path);
                }
        }

        /// <summary>
        /// Unsubscribes so the camera controller does not keep calling into a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            if (bootstrap != null && bootstrap.CameraController != null)
                bootstrap.CameraController.FootDown -= OnFootDown;
        }

        /// <summary>
        /// Sound needs a controller with sound on and the site active; a missing controller counts
        /// as off.
        /// </summary>
        bool SoundOn => controller != null && controller.SoundOn && controller.SiteActive;

        void OnFootDown(Footfall fall)
        {
            // With sound off and CountSilent false nothing is counted; with CountSilent true the
            // footfall is counted below and the method stops before playing.
            if (!SoundOn && !CountSilent) return;
            var surface = SurfaceAt(fall);
            Counts[(int)surface]++;
            Last = (fall, surface);
            if (!SoundOn) return;
            float level;
            switch (fall.Kind)
            {
                case Footfall.Kinds.Step:
                    // Gait decides the volume of an ordinary step from its speed.
                    level = Gait.Level(fall.Speed);
                    break;
                case Footfall.Kinds.TakeOff:
                    level = 0.55f;
                    break;
                // Landing: for example an impact of 5 gives 0.5 + 0.4 = 0.9, an impact of 0 is
                // raised to 0.6, and an impact of 10 gives 1.3, which is held to 1.2.
                default:
                    // A landing grows louder with the impact.
                    level = Mathf.Clamp(0.5f + fall.Impact * 0.08f, 0.6f, 1.2f);
                    break;
            }
            if (fall.Kind == Footfall.Kinds.Step)
            {
                var running = Gait.Running(fall.Speed);
                // A walking step has no cut and no thud, so it plays to the end of its clip.
                Play(fall, surface, level, Gait.Pitch(fall.Speed),
                    // A running step is cut short just after contact and
                    // doubled by a lower thud.
                    running ? Gait.Contact(fall.Speed) + 0.04f : 0f, running);
            }
            else
            {
                // Take-off plays at its natural pitch and a landing a little lower.
                Play(fall, surface, level,
                       fall.Kind == Footfall.Kinds.Landing ? 0.95f : 1f);
            }

            // A landing is followed shortly by the other foot settling
            // beside the first, a little quieter.
            if (fall.Kind == Footfall.Kinds.Landing)
            {
                // The settle foot is 0.24 units from the first: to the viewer's right when Foot is
                // 0, to the left otherwise. It is the opposite foot, has no final field value, and
                // keeps the first foot's surface rather than looking it up again.
                var settle = new Footfall(fall.Kind,
                    fall.Point - 2f * (fall.Foot == 0 ? -1f : 1f) * 0.12f * Side(),
                    fall.Height, fall.Speed, fall.Impact, 1 - fall.Foot,
                    fall.OnWall, fall.OnTop, 0f);
                // The settle step is due 25 to 45 ms later, on unscaled time so a paused time
                // scale does not hold it back.
                pending = (Time.unscaledTime + Range(0.025f, 0.045f), settle, surface, level * 0.8f);
                hasPending = true;
            }
        }

        /// <summary>The viewer's right on the ground, from the camera's yaw;
        /// plain right when there is no camera.</summary>
        Vector2 Side()
        {
            return bootstrap?.CameraController != null
                ? GroundWalk.RightOf(bootstrap.CameraController.Yaw)
                : Vector2.right;
        }

        void Update()
        {
            // voiceEnds is null until the first step plays, and there is nothing to fade before
            // then.
            if (voiceEnds != null)
                for (int i = 0; i < voices.Length; i++)
                    if (voiceEnds[i] > 0f && voices[i].isPlaying)
                    {
                        // Only voices with a stop time that are still sounding are handled; one
                        // that ended by itself keeps its stop time until reused.
                        float left = voiceEnds[i] - Time.unscaledTime;
                        // For example, with 15 ms left of the 30 ms fade the voice plays at half
                        // its starting volume.
                        if (left <= 0f)
                        {
                            voices[i].Stop();
                            voiceEnds[i] = 0f;
                        }
                        else if (left < CutFade)
                            voices[i].volume = voiceVolumes[i] * left / CutFade;
                    }
            if (hasPending && Time.unscaledTime >= pending.time)
            {
                hasPending = false;
                // The settle step is dropped, not delayed, if sound was turned off while it
                // waited.
                if (SoundOn)
                    Play(pending.fall, pending.surface, pending.volume, 0.95f);
            }
        }

        /// <summary>
        /// Wood and Stone have sounds of their own; every other walk material is heard as paving.
        /// </summary>
        static Surface Of(World.WalkMaterial m)
        {
            switch (m)
            {
                case World.WalkMaterial.Wood: return Surface.Wood;
                case World.WalkMaterial.Stone: return Surface.Rock;
                default: return Surface.Path;
            }
        }

        /// <summary>The surface a footfall lands on: walls are rock, floors
        /// of built things their own material, then footbridges, the drawn
        /// walkable ground, rocks, washed ground, painted ground, and last
        /// ground cover or bare earth.</summary>
        public Surface SurfaceAt(Footfall fall)
        {
            // The checks run in order, and the first one that matches decides the surface.
            if (fall.OnWall) return Surface.Rock;
            if (fall.OnTop)
            {
                // On top of a built thing, a missing bootstrap, view, decor or floor material all
                // fall back to paving.
                var floor = bootstrap?.View?.Decor?.FloorMaterialAt(fall.Point, fall.Height);
                return floor.HasValue ? Of(floor.Value) : Surface.Path;
            }
            float x = fall.Point.x;
            // Footfall points are 2D ground positions whose y is the world z.
            float z = fall.Point.y;
            if (bridges == null)
                bridges = bootstrap?.Site != null
                    ? SiteGardenFeatures.LoadFootbridges(bootstrap.Site.siteId)
                    : new List<SiteGardenFeatures.Footbridge>();
            foreach (var bridge in bridges)
                if (bridge.Covers(fall.Point, 0f)) return Surface.Wood;
            var walk = DrawnGround.Walk;
            // Drawn walkable ground decides the surface only where it has a top at this point.
            if (walk != null && walk.Top(x, z).HasValue)
            {
                World.WalkMaterial? material = walk.MaterialAt(x, z);
                // A missing material becomes the enum's zero value, which is then mapped by Of
                // like any other material.
                return Of(material.GetValueOrDefault());
            }
            var rocks = RockField.Active;
            if (rocks != null && rocks.Near(x, z, RockReach)) return Surface.Rock;
            // Ground whose wash value is above 0.5 is heard as rock.
            if (WashField.Current.At(x, z) > 0.5f) return Surface.Rock;
            var paint = PaintedAt(fall.Point);
            if (paint.HasValue) return paint.Value;
            return CoveredAt(x, z) ? Surface.Grass : Surface.Dirt;
        }

        /// <summary>Whether the ground here is unpainted ground cover.</summary>
        public bool Grass(Vector2 p)
        {
            // Painted ground always hides the ground cover beneath it.
            return !PaintedAt(p).HasValue && CoveredAt(p.x, p.y);
        }

        public Surface? PaintedAt(Vector2 p)
        {
            // Read once and kept; a null site gives an empty PaintedGround that finds nothing
            // painted.
            if (painted == null)
                painted = PaintedGround.For(bootstrap?.Site);
            return painted.At(p);
        }

        bool CoveredAt(float x, float z)
        {
            // Without a site, a locator or a cell at the point the ground counts as bare earth.
            var site = controller?.Site;
            if (site == null) return false;
            var cell = controller.Locator?.Find(x, z);
            if (cell == null) return false;
            // The ground cover slots depend on the server time, so the same spot can change
            // between grass and earth as the cover changes.
            var slots = GroundCoverMask.SlotsFor(site, cell,
                WorldCells.Hex(controller.World, cell.index), controller.ServerNowMs);
            if (slots.Count == 0) return false;
            // A slot index of 0 or more means the point lies in ground cover; the z coordinate is
            // passed negated.
            return GroundCoverMask.SlotAt(x, -z, slots, out _,
                GroundCoverMask.HexThreshold(cell, slots)) >= 0;
        }

        void Play(Footfall fall, Surface surface, float volume, float pitch,
            float cut = 0f, bool thud = false)
        {
            // While the chosen clip is still loading the step is skipped silently and neither
            // Played nor lastClip changes.
            var clip = Clip(surface);
            if (clip == null) return;
            if (voices == null)
            {
                voices = MakeVoices();
                voiceEends_Init();
            }
            // Random spread of ±1.5 dB: the factor 10^(r/20) runs from about 0.84 to 1.19, so
            // grass at volume 1 plays between about 0.16 and 0.23, clamped to at most 1.
            float level = Mathf.Clamp01(Levels[(int)surface] * volume
                * Mathf.Pow(10f, Range(-1.5f, 1.5f) / 20f));
            // The same pitch jitter goes to the thud, so the thud stays a fixed 0.6 below the main
            // voice.
            float jitter = Range(0.96f, 1.04f);
            Voice(fall, clip, level, pitch * jitter, cut);
            // Thud volume is half the main level, but never more than 1.15 minus that level; at
            // level 0.2 it is min(0.1, 0.95) = 0.1.
            if (thud)
                Voice(fall, clip, Mathf.Min(level * ThudGain, Mathf.Max(0f, 1.15f - level)),
                    pitch * jitter * ThudPitch, cut);
            // Played counts steps, not voices, so a running step with its thud adds one.
            Played++;
        }

        void voiceEends_Init()
        {
            voiceEnds = new float[voices.Length];
            voiceVolumes = new float[voices.Length];
        }

        void Voice(Footfall fall, AudioClip clip, float volume, float pitch, float cut)
        {
            // Voices are reused in turn; with 8 voices the ninth sound takes over the first voice
            // and cuts it off if it is still playing.
            int index = nextVoice;
            var voice = voices[index];
            nextVoice = (nextVoice + 1) % voices.Length;
            voice.transform.position = fall.Unity;
            voice.clip = clip;
            // The starting volume is stored for the fade in Update.
            voice.volume = voiceVolumes[index] = volume;
            voice.pitch = pitch;
            // A cut of 0 leaves the voice to play its whole clip.
            voiceEnds[index] = cut > 0f ? Time.unscaledTime + cut : 0f;
            voice.Play();
        }

        /// <summary>A clip of the surface other than the one played last;
        /// null while it is still loading.</summary>
        AudioClip Clip(Surface surface)
        {
            int index = (int)surface;
            int count = ClipCounts[index];
            // With a previous clip, picking from count - 1 values and stepping over the last index
            // gives any other clip with equal chance; with 6 clips and last 2, picks 0 to 4 become
            // 0, 1, 3, 4 or 5.
            int pick = random.Next(count - 1);
            if (lastClip[index] >= 0 && pick >= lastClip[index]) pick++;
            // With no previous clip, the pick is taken again from all clips.
            if (lastClip[index] < 0) pick = random.Next(count);
            var path = $"footstep-{Names[index]}-{pick + 1}";
            if (!clips.TryGetValue(path, out var clip))
            {
                // A name that is not being loaded starts loads for every clip of this surface that
                // is missing, then uses the request for the picked one.
                if (!loading.TryGetValue(path, out var request))
                {
                    for (int i = 1; i <= count; i++)
                    {
                        var other = $"footstep-{Names[index]}-{i}";
                        if (!loading.ContainsKey(other))
                            loading[other] = Resources.LoadAsync<AudioClip>("Ambience/" + other);
                    }
                    request = loading[path];
                }
                // An unfinished load gives null; the next step picks again and may find another
                // clip that is ready.
                if (!request.isDone) return null;
                clip = request.asset as AudioClip;
                if (clip == null)
                {
                    Debug.LogError("Footsteps: Resources/Ambience/" + path + ".ogg is missing from the build.");
                    // Removing the failed request lets a later pick of the same name start a fresh
                    // load.
                    loading.Remove(path);
                    return null;
                }
                clips[path] = clip;
            }
            // lastClip changes only when a clip is actually returned.
            lastClip[index] = pick;
            return clip;
        }

        AudioSource[] MakeVoices()
        {
            var made = new AudioSource[VoiceCount];
            for (int i = 0; i < VoiceCount; i++)
            {
                var go = new GameObject($"Footstep voice {i + 1}");
                go.transform.SetParent(transform, false);
                var voice = go.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                // Fully 3D with no Doppler shift, so steps sound from where the foot landed
                // without pitch shifting as the camera moves.
                voice.spatialBlend = 1f;
                voice.dopplerLevel = 0f;
                voice.spread = 40f;
                voice.rolloffMode = AudioRolloffMode.Logarithmic;
                // Steps keep full volume up to 1.6 units and fade logarithmically out to 40.
                voice.minDistance = 1.6f;
                voice.maxDistance = 40f;
                made[i] = voice;
            }
            return made;
        }

        float Range(float min, float max)
        {
            // Uniform value from min up to, but not including, max.
            return min + (float)random.NextDouble() * (max - min);
        }

        // === Painted ground ===
        //
        // Roads, ground areas and gravel pads read from the site's saved
        // data, with the sound each of them is heard as.

        sealed class PaintedGround
        {
            /// <summary>
            /// For each road: its bounding box, its smoothed centreline, strips as (distance from
            /// the centreline, half width), and its sound.
            /// </summary>
            readonly List<(Rect box, List<Vector2> mid, (float, float)[] strips, Surface sound)> roads
                = new List<(Rect, List<Vector2>, (float, float)[], Surface)>();
            readonly List<(Rect box, List<Vector2> polygon, Surface sound)> areas
                = new List<(Rect, List<Vector2>, Surface)>();

            /// <summary>The sound a painted surface is heard as; null where
            /// it is not painted ground.</summary>
            public static Surface? SoundOf(string surface)
            {
                // Any surface not listed gives null, and such roads and areas are left out, so the
                // ground beneath them decides the sound.
                switch (surface)
                {
                    case "asphalt":
                        return Surface.Path;
                    case "gravel":
                    case "streambed":
                        return Surface.Rock;
                    case "dirt":
                    case "dirt-track":
                    case "mulch":
                    case "weedmat":
                        return Surface.Dirt;
                }
                return null;
            }

            public static PaintedGround For(SiteData site)
            {
                var ground = new PaintedGround();
                // A site without an id gives empty painted ground.
                if (site == null || site.siteId == null) return ground;
                try
                {
                    foreach (var road in SiteRoad.Load(site.siteId))
                    {
                        // Only roads marked as painted take part.
                        if (!road.Painted) continue;
                        var sound = SoundOf(road.Surface);
                        if (sound == null) continue;
                        var mid = road.Smoothed(0.5f);
                        // A centreline needs at least two points to measure distance from.
                        if (mid.Count < 2) continue;
                        // The side of a strip is dropped, so a strip at x = -3 with width 2
                        // becomes (3, 1) and matches points 2 to 4 units from the centreline on
                        // either side.
                        var strips = road.Strips()
                            .Select(s => (Mathf.Abs(s.offset), s.width / 2f)).ToArray();
                        // The box is widened by the farthest strip edge, 4 in the example above,
                        // so it holds every point a strip can match.
                        ground.roads.Add((Box(mid, strips.Max(s => s.Item1 + s.Item2)),
                            mid, strips, sound.Value));
                    }
                    foreach (var record in SiteGroundArea.Load(site.siteId, site.mappedCanopies))
                    {
                        var sound = SoundOf(record.Surface);
                        if (sound == null) continue;
                        var polygon = record.Polygon;
                        if (polygon == null || polygon.Count < 3) continue;
                        // Areas and pads need at least three points to enclose anything.
                        ground.areas.Add((Box(polygon, 0f), polygon, sound.Value));
                    }
                    foreach (var pad in SitePad.Load(site.siteId, site))
                    {
                        // Only gravel pads are kept, and they are heard as rock.
                        if (pad.Surface != "gravel") continue;
                        var outline = pad.Outline;
                        if (outline == null || outline.Count < 3) continue;
                        ground.areas.Add((Box(outline, 0f), outline, Surface.Rock));
                    }
                }
                catch (Exception e)
                {
                    // On a read error, the roads and areas added before the failure are kept and
                    // the rest of the site is left unpainted.
                    Debug.LogError("Footsteps: could not read the painted ground of " +
                        site.siteId + " (" + e.Message + "); steps there sound as the ground cover.");
                }
                return ground;
            }

            /// <summary>The painted sound at a point, null where nothing is
            /// painted.</summary>
            public Surface? At(Vector2 p)
            {
                Surface? best = null;
                // Each candidate must outrank the best so far, so among overlapping ground of
                // equal rank the first one found wins, and areas are checked before roads.
                foreach (var (box, polygon, sound) in areas)
                    if (Rank(sound) > Rank(best) && box.Contains(p)
                        && Inside(polygon, p)) best = sound;
                foreach (var (box, mid, strips, sound) in roads)
                {
                    // The rank and box checks come first so the distance to the centreline is only
                    // measured for roads that could win.
                    if (Rank(sound) <= Rank(best) || !box.Contains(p)) continue;
                    float distance = Distance(mid, p);
                    foreach (var (offset, half) in strips)
                        if (Mathf.Abs(distance - offset) <= half) { best = sound; break; }
                }
                return best;
            }

            /// <summary>Where painted ground overlaps, paving wins over rock
            /// and rock over earth.</summary>
            static int Rank(Surface? sound)
            {
                // Null and any surface not listed rank 0, below every painted sound.
                switch (sound)
                {
                    case Surface.Path: return 3;
                    case Surface.Rock: return 2;
                    case Surface.Dirt: return 1;
                }
                return 0;
            }

            static Rect Box(List<Vector2> points, float reach)
            {
                // Starting from the opposite extremes, so the first point sets both ends of each
                // range.
                float minX = float.MaxValue, minY = float.MaxValue,
                    maxX = float.MinValue, maxY = float.MinValue;
                foreach (var p in points)
                {
                    minX = Mathf.Min(minX, p.x); minY = Mathf.Min(minY, p.y);
                    maxX = Mathf.Max(maxX, p.x); maxY = Mathf.Max(maxY, p.y);
                }
                // An empty list would leave the box inverted, so it would contain no point.
                return Rect.MinMaxRect(minX - reach, minY - reach,
                    maxX + reach, maxY + reach);
            }

            /// <summary>Shortest distance from a point to the polyline.</summary>
            static float Distance(List<Vector2> line, Vector2 p)
            {
                float best = float.MaxValue;
                for (int i = 0; i + 1 < line.Count; i++)
                {
                    var a = line[i];
                    var d = line[i + 1] - a;
                    // A segment of near-zero length is treated as its first point rather than
                    // divided by its length.
                    float t = d.sqrMagnitude > 1e-8f
                        ? Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude) : 0f;
                    // Squared distances are compared and the square root is taken once at the end.
                    best = Mathf.Min(best, (a + d * t - p).sqrMagnitude);
                }
                return Mathf.Sqrt(best);
            }

            /// <summary>Even-odd point-in-polygon test.</summary>
            static bool Inside(List<Vector2> ring, Vector2 p)
            {
                bool inside = false;
                // j trails i by one, so the first edge runs from the last point back to the first
                // and the ring closes without repeating a point.
                for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                {
                    var a = ring[i];
                    var b = ring[j];
                    // The division runs only when the edge crosses the point's height, so b.y -
                    // a.y is never zero; each crossing to the right of the point flips inside.
                    if ((a.y > p.y) != (b.y > p.y) &&
                        p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                        inside = !inside;
                }
                return inside;
            }
        }
    }
}
