/*
 * Simulates the critter scene one frame at a time. Layout turns the screen size, card rectangle
 * and pixel scale into Bands, and Step then spawns, moves, culls and draws animals against those
 * bands. Each animal carries its own act, clip and random stream, and Begin switches clips while
 * remembering the previous one so ground sprites can crossfade. Spawn timers sit at positive
 * infinity while nothing is pending, so a new chicken flock, goat or butterfly is scheduled only
 * after the previous one has left. After each Step, Sprites and Shadows hold that frame's draw
 * list and Last holds the bands it used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class CritterScene
    {
        /// <summary>
        /// Gap kept between the card's edges and the bands above and below it.
        /// </summary>
        public const float CardMargin = 14f;
        /// <summary>
        /// Upper limit on goat height as a share of screen height; Layout also caps it by half the
        /// ground room and by a pixel-scaled limit.
        /// </summary>
        public const float GoatShare = 0.12f;
        public const float GroundRoom = 2f;
        public const float LeapLift = 0.55f;
        /// <summary>
        /// Goat height below which Layout turns the ground band off, so no chickens or goats spawn.
        /// </summary>
        public const float SmallestGoat = 22f;
        /// <summary>
        /// Length of the crossfade from a ground animal's previous clip to its new one.
        /// </summary>
        public const float BlendSeconds = 0.15f;
        /// <summary>
        /// Extra depth per lane unit, measured in goat heights; lane 1 sits 0.16 goat heights below
        /// lane 0.
        /// </summary>
        public const float LaneDrop = 0.16f;
        /// <summary>
        /// Distance over which sprites fade in from a screen edge when edge fading is on.
        /// </summary>
        public const float EdgeFade = 48f;

        private readonly CritterSheet sheet;
        private readonly System.Random random;
        private readonly List<string> chickens;
        private readonly List<string> goats;
        private readonly List<string> birds;
        private readonly List<string> butterflies;
        /// <summary>
        /// Spawn times in scene seconds; positive infinity means nothing is scheduled until Spawn
        /// sees that the kind is absent.
        /// </summary>
        private float nextGoat;
        private float nextBirds;
        private float nextButterfly;
        /// <summary>
        /// Random phases in [0, 6.283) that shift the two sine waves of GroundAt, so each seed gets
        /// a different hill profile.
        /// </summary>
        private float hillPhase1;
        private float hillPhase2;
        /// <summary>
        /// Next animal id; ids only grow, and Draw uses them to break ties so the order stays fixed
        /// from frame to frame.
        /// </summary>
        private int ids;
        private bool started;

        /// <summary>
        /// Bands passed to the latest Step; SmallestGap reads them, and they hold all zeros before
        /// the first Step.
        /// </summary>
        public Bands Last { get; private set; }

        public float Time => time;

        /// <summary>
        /// Counts animals whose kind name matches, ignoring case; "Goat" and "goat" both match
        /// goats, and an unknown name gives 0.
        /// </summary>
        public int Count(string kind)
        {
            return animals.FindAll(a => a.kind.ToString().Equals(kind, StringComparison.OrdinalIgnoreCase)).Count;
        }

        /// <summary>
        /// Builds a new snapshot of every bird and butterfly. Butterflies report their own
        /// randomized rate, while birds report the beat rate of their current clip.
        /// </summary>
        public List<Flier> Fliers()
        {
            var fliers = new List<Flier>();
            foreach (Animal animal in animals)
            {
                if (IsGround(animal))
                    continue;
                bool isButterfly = animal.kind == Kind.Butterfly;
                fliers.Add(new Flier
                {
                    id = animal.id,
                    kind = animal.kind.ToString().ToLowerInvariant(),
                    look = animal.look,
                    flapping = animal.act == Act.Flap,
                    beats = animal.phase,
                    beatHz = isButterfly ? animal.rate : animal.clip.beatHz,
                    y = animal.y,
                    drawnY = animal.drawnY,
                });
            }
            return fliers;
        }

        /// <summary>
        /// Base wing-beat rate per butterfly look; StartBurst scales it by a random 0.92 to 1.08
        /// for each burst.
        /// </summary>
        public static float ButterflyBeatHz(string look)
        {
            switch (look)
            {
                case "kamehameha":
                    return 10f;
                case "blackburn":
                    return 12f;
                default:
                    return 11f;
            }
        }

        // Beats per burst (min, max), glide seconds (min, max), speed as a share of
        // the width (min, max) and the bob while flapping, per look.
        private static (int minBeats, int maxBeats, float minGlide, float maxGlide, float minSpeed, float maxSpeed, float bob) ButterflyFlight(string look)
        {
            switch (look)
            {
                case "kamehameha":
                    return (2, 5, 0.3f, 0.8f, 0.05f, 0.08f, 0.1f);
                case "blackburn":
                    return (3, 7, 0.12f, 0.35f, 0.035f, 0.055f, 0.07f);
                default:
                    return (2, 6, 0.2f, 0.6f, 0.045f, 0.07f, 0.08f);
            }
        }

        /// <summary>
        /// Holds every live animal; Draw re-sorts it in place each frame.
        /// </summary>
        private readonly List<Animal> animals = new();
        /// <summary>
        /// Stays at -1 until the first Step sets it to 0.
        /// </summary>
        private float time = -1f;
        private float nextChickens = -1f;
        /// <summary>
        /// Last positive step length; a zero step leaves it unchanged.
        /// </summary>
        private float frameSeconds = 1f / 60f;
        /// <summary>
        /// Cleared and refilled by every Step, so entries are valid only until the next call.
        /// </summary>
        public readonly List<Sprite> Sprites = new();
        public readonly List<Shadow> Shadows = new();

        /// <summary>
        /// Takes a null-checked sheet and a seed. The same seed and the same sequence of Step calls
        /// reproduce the same scene, because every random draw comes from this stream or from
        /// streams seeded by it.
        /// </summary>
        public CritterScene(CritterSheet sheet, int seed)
        {
            this.sheet = sheet ?? throw new ArgumentNullException(nameof(sheet));
            random = new System.Random(seed);
            // Gets the usable looks for each kind from the sheet, given the clip names that kind
            // needs; an empty list keeps that kind from ever spawning.
            chickens = sheet.Looks("chicken", new[] { "walk", "peck" });
            goats = sheet.Looks("goat", new[] { "walk", "run", "jump", "graze" });
            birds = sheet.Looks("bird", new[] { "beat", "bound", "blur" });
            butterflies = sheet.Looks("butterfly", new[] { "beat", "blur" });
            hillPhase1 = Range(0f, 6.283f);
            hillPhase2 = Range(0f, 6.283f);
        }

        /// <summary>
        /// Uniform float in [min, max) drawn from the scene's shared stream.
        /// </summary>
        private float Range(float min, float max)
        {
            return min + (float)random.NextDouble() * (max - min);
        }

        /// <summary>
        /// Same as Range but drawn from a given stream, normally an animal's own, so per-animal
        /// choices don't shift the scene's spawn sequence.
        /// </summary>
        private static float Range(System.Random draw, float min, float max)
        {
            return min + (float)draw.NextDouble() * (max - min);
        }

        /// <summary>
        /// Derives every band from the screen and card. y grows downward: birds fly between the top
        /// margin and the card, while ground animals and butterflies use the space below the card.
        /// Worked example with height 1000, no card and unitsPerPixel 1: margin 30, groundTop 620,
        /// groundBottom 970, room 350, goat height min(120, 175, 166.4) = 120, unitsPerMetre ≈
        /// 130.6, hill 12, above ≈ 203.8, below 43.2, groundLine ≈ 620 + 203.8 + 51.5 = 875.3,
        /// birds 30 to 380, butterflies 620 to ≈ 815.3.
        /// </summary>
        public static Bands Layout(float width, float height, Rect card, float unitsPerPixel)
        {
            var bands = new Bands
            {
                width = width,
                height = height,
                card = card,
                unitsPerPixel = Mathf.Max(unitsPerPixel, 0.01f),
            };
            float margin = Mathf.Max(12f, 0.03f * height);
            // A card with zero height falls back to a card-shaped gap spanning 38% to 62% of the
            // screen height.
            float cardTop = card.height > 0f ? card.yMin - CardMargin : height * 0.38f;
            float cardBottom = card.height > 0f ? card.yMax + CardMargin : height * 0.62f;
            bands.groundTop = Mathf.Max(cardBottom, 0f);
            bands.groundBottom = height - margin;
            float room = bands.groundBottom - bands.groundTop;
            // unitsPerMetre below is goatHeight / 0.919, so unitsPerMetre * 0.919 always equals
            // this goat height, which DrawOnGround relies on for the lane drop.
            float goatHeight = Mathf.Min(GoatShare * height, room / 2f, 166.4f * bands.unitsPerPixel);
            bands.ground = goatHeight >= SmallestGoat;
            bands.unitsPerMetre = goatHeight / 0.919f;
            bands.hill = 0.1f * goatHeight;
            float above = goatHeight * 1.5984766f + bands.hill;
            float below = bands.hill + LaneDrop * goatHeight + 0.1f * goatHeight;
            // Puts the ground line where the goat's head room fits above it, then centres any
            // spare room; when room is short, the spare term clamps to 0 and the line sits exactly
            // "above" below groundTop.
            bands.groundLine = bands.groundTop + above + Mathf.Max(0f, room - above - below) * 0.5f;
            bands.birdTop = margin;
            bands.birdBottom = Mathf.Max(margin, cardTop);
            bands.flyTop = bands.groundTop;
            bands.flyBottom = Mathf.Max(bands.groundTop, bands.groundLine - 0.5f * goatHeight);
            return bands;
        }

        /// <summary>
        /// Ground height at x: groundLine plus two sines with periods of 0.9 and 0.37 screen
        /// widths. Their weights add to 1, so the surface never leaves groundLine ± hill.
        /// </summary>
        public float GroundAt(Bands bands, float x)
        {
            return bands.groundLine + bands.hill *
                (0.6f * Mathf.Sin(2f * Mathf.PI * x / (0.9f * bands.width) + hillPhase1) +
                 0.4f * Mathf.Sin(2f * Mathf.PI * x / (0.37f * bands.width) + hillPhase2));
        }

        /// <summary>
        /// Advances one frame. The step is clamped to [0, 0.1] seconds so a stall can't make
        /// animals jump. The first call stages the opening scene at time 0 instead of advancing.
        /// Order matters: spawning comes before moving so new animals move on their first frame,
        /// and culling comes before drawing so nothing off screen is emitted.
        /// </summary>
        public void Step(float seconds, Bands bands, bool edgeFade = false)
        {
            Last = bands;
            seconds = Mathf.Clamp(seconds, 0f, 0.1f);
            if (seconds > 0f)
                frameSeconds = seconds;
            if (!started)
            {
                started = true;
                time = 0f;
                Stage(bands);
            }
            else
            {
                time += seconds;
            }
            Spawn(bands);
            foreach (Animal animal in animals)
                Move(animal, seconds, bands);
            animals.RemoveAll(animal => Gone(animal, bands));
            Draw(bands, edgeFade);
        }

        /// <summary>
        /// Builds the opening scene: an on-screen chicken flock of 2 or 3 already in motion and one
        /// butterfly, all fading in over half a second, plus early timers for the first goat and
        /// birds.
        /// </summary>
        private void Stage(Bands bands)
        {
            if (bands.ground && chickens.Count > 0)
            {
                int dir = random.Next(2) == 0 ? 1 : -1;
                int flock = 2 + random.Next(2);
                float offset = Range(0.25f, 0.5f) * bands.width;
                // Places the lead chicken 25% to 50% of the width in from the edge it walks away
                // from; each later chicken trails it by 0.35 to 0.8 m.
                float x = dir > 0 ? offset : bands.width - offset;
                int first = random.Next(chickens.Count);
                for (int i = 0; i < flock; i++)
                {
                    Animal chicken = AddChicken(dir, x, chickens[(first + i) % chickens.Count]);
                    chicken.fadeIn = 0.5f;
                    // About half the opening flocks start out pecking. Clearing last stops the
                    // walk-to-peck crossfade, and the random clipTime keeps the flock from moving
                    // in step.
                    if (random.Next(2) == 0)
                        Begin(chicken, Act.Peck, 1);
                    chicken.last = null;
                    // Alternates lanes 0.5 and 1: for example, the first chicken gets lane 0.5,
                    // the second 1 and the third 0.5.
                    chicken.lane = 0.5f * (1 + i % 2);
                    chicken.clipTime = Range(0f, chicken.clip.seconds);
                    x -= dir * Range(0.35f, 0.8f) * bands.unitsPerMetre;
                }
                nextChickens = float.PositiveInfinity;
            }
            else
            {
                nextChickens = float.PositiveInfinity;
            }
            if (butterflies.Count > 0 && bands.flyBottom - bands.flyTop > 20f)
                AddButterfly(bands, Range(0.2f, 0.8f) * bands.width, 0).fadeIn = 0.5f;
            nextGoat = Range(1.5f, 4f);
            nextBirds = Range(0.6f, 2.5f);
            // Infinity lets Spawn schedule the next butterfly only after the staged one leaves.
            nextButterfly = float.PositiveInfinity;
        }

        /// <summary>
        /// Marks which kinds are present by Kind index. The array size matches the four Kind
        /// values.
        /// </summary>
        private void Spawn(Bands bands)
        {
            bool[] present = new bool[4];
            foreach (Animal animal in animals)
                present[(int)animal.kind] = true;

            if (bands.ground && chickens.Count > 0)
            {
                // Chickens come back 4 to 9 s after a flock has fully left; while any chicken is
                // present, no new timer starts.
                if (!present[(int)Kind.Chicken] && float.IsPositiveInfinity(nextChickens))
                    nextChickens = time + Range(4f, 9f);
                if (time >= nextChickens)
                {
                    int dir = random.Next(2) == 0 ? 1 : -1;
                    // Flocks of 1 to 3 enter just off screen, each member 0.4 to 1.2 m behind the
                    // last.
                    int flock = 1 + random.Next(3);
                    float x = Entry(dir, bands, 0.4f * bands.unitsPerMetre);
                    for (int i = 0; i < flock; i++)
                    {
                        AddChicken(dir, x, chickens[random.Next(chickens.Count)]).lane = 0.5f * (1 + i % 2);
                        x -= dir * Range(0.4f, 1.2f) * bands.unitsPerMetre;
                    }
                    nextChickens = float.PositiveInfinity;
                }
            }

            if (bands.ground && goats.Count > 0)
            {
                // One goat at a time: the next one is scheduled 3 to 8 s after the last goat
                // leaves. The first goat's time comes from Stage regardless of presence.
                if (!present[(int)Kind.Goat] && float.IsPositiveInfinity(nextGoat))
                    nextGoat = time + Range(3f, 8f);
                if (time >= nextGoat)
                {
                    int dir = random.Next(2) == 0 ? 1 : -1;
                    // Goats always use lane 0 and start with 2 to 5 walk cycles.
                    Animal goat = NewAnimal(Kind.Goat, goats[random.Next(goats.Count)], dir, Entry(dir, bands, 0.8f * bands.unitsPerMetre));
                    goat.lane = 0f;
                    Begin(goat, Act.Walk, 2 + goat.draw.Next(4));
                    nextGoat = float.PositiveInfinity;
                }
            }

            // Birds run on a plain repeating timer of 5 to 11 s whether or not others are still
            // flying, and spawn only when the bird band is more than 24 units tall.
            if (birds.Count > 0 && bands.birdBottom - bands.birdTop > 24f && time >= nextBirds)
            {
                int dir = random.Next(2) == 0 ? 1 : -1;
                string look = birds[random.Next(birds.Count)];
                int flock = 1 + random.Next(3);
                float speed = Range(0.26f, 0.36f) * bands.width;
                // One flock shares a look, a base height (25% to 70% down the band, each bird
                // jittered by ±15% and clamped) and a base speed of 26% to 36% of the width per
                // second, varied ±15% per bird.
                float height = Range(0.25f, 0.7f);
                float x = Entry(dir, bands, 40f);
                for (int i = 0; i < flock; i++)
                {
                    Animal bird = NewAnimal(Kind.Bird, look, dir, x);
                    bird.y = Mathf.Lerp(bands.birdTop, bands.birdBottom, Mathf.Clamp01(height + Range(-0.15f, 0.15f)));
                    bird.speed = speed * Range(0.85f, 1.15f);
                    Begin(bird, Act.Flap, 3 + bird.draw.Next(3));
                    x -= dir * Range(30f, 90f);
                }
                nextBirds = time + Range(5f, 11f);
            }

            if (butterflies.Count > 0 && bands.flyBottom - bands.flyTop > 20f)
            {
                if (!present[(int)Kind.Butterfly] && float.IsPositiveInfinity(nextButterfly))
                    nextButterfly = time + Range(2f, 6f);
                if (time >= nextButterfly)
                {
                    int dir = random.Next(2) == 0 ? 1 : -1;
                    AddButterfly(bands, Entry(dir, bands, 30f), dir);
                    nextButterfly = float.PositiveInfinity;
                }
            }
        }

        /// <summary>
        /// Start x just off the entry edge: an animal of half-width "half" sits that far plus 8
        /// units outside the screen. For example, dir 1 with half 40 gives -48.
        /// </summary>
        private static float Entry(int dir, Bands bands, float half)
        {
            if (dir <= 0)
                return bands.width + half + 8f;
            return -half - 8f;
        }

        /// <summary>
        /// Creates, registers and returns an animal with a fresh id and its own random stream. It
        /// draws two wobble phases and a lane of 0, 0.5 or 1, which callers may override.
        /// </summary>
        private Animal NewAnimal(Kind kind, string look, int dir, float x)
        {
            var animal = new Animal
            {
                kind = kind,
                look = look,
                dir = dir,
                x = x,
                born = time,
                id = ids++,
                draw = new System.Random(random.Next()),
            };
            animal.wobble1 = Range(animal.draw, 0f, 6.283f);
            animal.wobble2 = Range(animal.draw, 0f, 6.283f);
            animal.lane = animal.draw.Next(3) * 0.5f;
            animals.Add(animal);
            return animal;
        }

        private Animal AddChicken(int dir, float x, string look)
        {
            Animal chicken = NewAnimal(Kind.Chicken, look, dir, x);
            Begin(chicken, Act.Walk, 2 + chicken.draw.Next(5));
            return chicken;
        }

        /// <summary>
        /// Spawns a butterfly 25% to 75% down the fly band, with a speed taken from its look's
        /// range times the width, and starts its first flapping burst at once.
        /// </summary>
        private Animal AddButterfly(Bands bands, float x, int dir = 0)
        {
            Animal butterfly = NewAnimal(Kind.Butterfly, butterflies[random.Next(butterflies.Count)],
                dir != 0 ? dir : random.Next(2) == 0 ? 1 : -1, x);
            butterfly.y = Mathf.Lerp(bands.flyTop, bands.flyBottom, Range(0.25f, 0.75f));
            var flight = ButterflyFlight(butterfly.look);
            butterfly.speed = Range(flight.minSpeed, flight.maxSpeed) * bands.width;
            StartBurst(butterfly, bands);
            return butterfly;
        }

        private string Prefix(Animal animal)
        {
            // Clip names follow kind-look-act, lower-cased by kind, such as "goat-<look>-graze".
            return animal.kind.ToString().ToLowerInvariant() + "-" + animal.look + "-";
        }

        /// <summary>
        /// Switches an animal to an act with a repeat count: loop cycles for ground animals, beats
        /// for fliers. When the sheet has no clip for that name, nothing changes and the animal
        /// keeps its current act.
        /// </summary>
        private void Begin(Animal animal, Act act, int count)
        {
            string name;
            switch (act)
            {
                case Act.Walk:
                    name = "walk";
                    break;
                case Act.Peck:
                    name = "peck";
                    break;
                case Act.Graze:
                    name = "graze";
                    break;
                case Act.Run:
                    name = "run";
                    break;
                case Act.Jump:
                    name = "jump";
                    break;
                case Act.Bound:
                    name = "bound";
                    break;
                case Act.Glide:
                    // Only birds have a glide clip name; butterflies glide on their beat clip, so
                    // switching to Glide keeps the same clip and starts no crossfade.
                    name = animal.kind == Kind.Bird ? "glide" : "beat";
                    break;
                default:
                    name = "beat";
                    break;
            }
            CritterSheet.Clip clip = sheet[Prefix(animal) + name];
            if (clip == null)
                return;
            // Saves the outgoing clip and its play time so DrawOnGround can fade it out over
            // BlendSeconds; restarting the same clip doesn't count as a change.
            if (animal.clip != null && !ReferenceEquals(animal.clip, clip))
            {
                animal.last = animal.clip;
                animal.lastTime = animal.clipTime;
                animal.since = 0f;
            }
            animal.clip = clip;
            animal.clipTime = 0f;
            animal.act = act;
            animal.left = count;
            animal.actTime = 0f;
        }

        /// <summary>
        /// Advances the shared timers, then hands the animal to the mover for its kind. since
        /// drives the crossfade and actTime times bounds and glides.
        /// </summary>
        private void Move(Animal animal, float seconds, Bands bands)
        {
            animal.since += seconds;
            animal.actTime += seconds;
            switch (animal.kind)
            {
                case Kind.Chicken:
                case Kind.Goat:
                    MoveOnGround(animal, seconds, bands);
                    break;
                case Kind.Bird:
                    MoveBird(animal, seconds, bands);
                    break;
                default:
                    MoveButterfly(animal, seconds, bands);
                    break;
            }
        }

        /// <summary>
        /// Moves a chicken or goat at its clip's speed converted by unitsPerMetre. When a moving
        /// animal is too close behind another in its lane, it switches to one peck or graze cycle.
        /// Once the clip's cycles run out, it picks the next act.
        /// </summary>
        private void MoveOnGround(Animal animal, float seconds, Bands bands)
        {
            CritterSheet.Clip clip = animal.clip;
            if (clip.Speed > 0f && Blocked(animal, bands))
            {
                Begin(animal, animal.kind == Kind.Chicken ? Act.Peck : Act.Graze, 1);
                clip = animal.clip;
            }
            animal.x += animal.dir * clip.Speed * bands.unitsPerMetre * seconds;
            animal.clipTime += seconds;
            // clipTime wraps by subtraction, so any overshoot carries into the next cycle; only
            // loop clips use up the left counter, while a one-shot clip ends after a single pass.
            if (animal.clipTime < clip.seconds)
                return;
            animal.clipTime -= clip.seconds;
            if (clip.loop && --animal.left > 0)
                return;

            System.Random draw = animal.draw;
            if (animal.kind == Kind.Chicken)
            {
                // Chickens that finish walking peck two times in three; everything else goes back
                // to 2 to 7 walk cycles.
                if (animal.act == Act.Walk && draw.Next(3) > 0)
                {
                    Begin(animal, Act.Peck, 1);
                    return;
                }
                Begin(animal, Act.Walk, 2 + draw.Next(6));
                return;
            }

            switch (animal.act)
            {
                case Act.Walk:
                    // After a goat's walk, a roll of 0 to 9 picks the next act: 0 to 3 grazes
                    // (40%), 4 to 6 runs (30%) and 7 to 9 walks on (30%).
                    int roll = draw.Next(10);
                    if (roll < 4)
                    {
                        Begin(animal, Act.Graze, 1 + draw.Next(2));
                        return;
                    }
                    if (roll < 7)
                    {
                        Begin(animal, Act.Run, 1 + draw.Next(2));
                        return;
                    }
                    Begin(animal, Act.Walk, 2 + draw.Next(4));
                    return;
                case Act.Run:
                    // A run that follows a leap always calms to a walk, so goats never chain
                    // leaps; afterLeap is cleared after Begin has used it.
                    if (!animal.afterLeap && draw.Next(10) < 7)
                        Begin(animal, Act.Jump, 1);
                    else
                        Begin(animal, Act.Walk, 3 + draw.Next(3));
                    animal.afterLeap = false;
                    return;
                case Act.Jump:
                    Begin(animal, Act.Run, 1 + draw.Next(2));
                    // Set after Begin so the run that follows this jump is marked as post-leap.
                    animal.afterLeap = true;
                    return;
                default:
                    Begin(animal, Act.Walk, 2 + draw.Next(4));
                    return;
            }
        }

        private static float Length(Animal animal, Bands bands)
        {
            // Body length, 1.15 m for a goat and 0.42 m for a chicken, in screen units.
            return (animal.kind == Kind.Goat ? 1.15f : 0.42f) * bands.unitsPerMetre;
        }

        /// <summary>
        /// Smallest clear gap in metres between ground animals that share a lane and a direction,
        /// measured from the back one's front to the front one's back. A negative gap means
        /// overlap. Before any Step (unitsPerMetre is 0), it returns positive infinity.
        /// </summary>
        public float SmallestGap()
        {
            float smallest = float.PositiveInfinity;
            Bands bands = Last;
            if (!(bands.unitsPerMetre > 0f))
                return smallest;
            foreach (Animal behind in animals)
            {
                foreach (Animal ahead in animals)
                {
                    if (ReferenceEquals(behind, ahead) || !IsGround(behind) || !IsGround(ahead)
                        || behind.lane != ahead.lane || behind.dir != ahead.dir)
                        continue;
                    float distance = (ahead.x - behind.x) * behind.dir;
                    if (distance < 0f)
                        continue;
                    smallest = Mathf.Min(smallest,
                        (distance - 0.5f * (Length(behind, bands) + Length(ahead, bands))) / bands.unitsPerMetre);
                }
            }
            return smallest;
        }

        /// <summary>
        /// True when another ground animal in the same lane and direction is ahead and closer than
        /// half of both lengths plus 0.1 m. For two chickens, that is 0.42 + 0.1 = 0.52 m.
        /// </summary>
        private bool Blocked(Animal animal, Bands bands)
        {
            foreach (Animal other in animals)
            {
                if (ReferenceEquals(other, animal) || !IsGround(other) || other.lane != animal.lane || other.dir != animal.dir)
                    continue;
                float distance = (other.x - animal.x) * animal.dir;
                if (distance > 0f && distance < 0.5f * (Length(animal, bands) + Length(other, bands)) + 0.1f * bands.unitsPerMetre)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Flies a bird: flapping climbs 14 units/s until the beat count is reached, then a 0.08 to
        /// 0.14 s bound sinks it 30 units/s before another 3 to 5 beats. A sine of x adds wavy
        /// drift on top.
        /// </summary>
        private void MoveBird(Animal animal, float seconds, Bands bands)
        {
            animal.x += animal.dir * animal.speed * seconds;
            CritterSheet.Clip clip = animal.clip;
            if (animal.act == Act.Flap)
            {
                // phase counts beats elapsed; for example, at 4 Hz, 3 beats take 0.75 s.
                animal.phase += seconds * clip.beatHz;
                animal.y -= seconds * 14f;
                if (animal.phase >= animal.left)
                {
                    animal.phase = 0f;
                    Begin(animal, Act.Bound, 0);
                    animal.hold = Range(animal.draw, 0.08f, 0.14f);
                }
            }
            else
            {
                animal.y += seconds * 30f;
                if (animal.actTime >= animal.hold)
                    Begin(animal, Act.Flap, 3 + animal.draw.Next(3));
            }
            animal.y += Mathf.Sin(animal.x / Mathf.Max(bands.width, 1f) * 6.283f * (1f + animal.wobble2 * 0.1f) + animal.wobble1) * 14f * seconds;
        }

        /// <summary>
        /// Starts a butterfly burst: a beat count between the look's bounds (inclusive), a rate
        /// near the look's base, and a new heading. The pull term steers back toward the middle of
        /// the fly band. For example, at flyTop the ratio is -1, so pull is +0.5 and a random
        /// -0.45..0.45 gives 0.05..0.95, clamped to 0.8 radians, heading down.
        /// </summary>
        private void StartBurst(Animal animal, Bands bands)
        {
            var flight = ButterflyFlight(animal.look);
            Begin(animal, Act.Flap, flight.minBeats + animal.draw.Next(flight.maxBeats - flight.minBeats + 1));
            animal.phase = 0f;
            animal.rate = ButterflyBeatHz(animal.look) * Range(animal.draw, 0.92f, 1.08f);
            float middle = (bands.flyTop + bands.flyBottom) * 0.5f;
            float halfSpan = Mathf.Max(1f, (bands.flyBottom - bands.flyTop) * 0.5f);
            float pull = -0.5f * Mathf.Clamp((animal.y - middle) / halfSpan, -1f, 1f);
            animal.heading = Mathf.Clamp(Range(animal.draw, -0.45f, 0.45f) + pull, -0.8f, 0.8f);
        }

        private void MoveButterfly(Animal animal, float seconds, Bands bands)
        {
            bool flapping = animal.act == Act.Flap;
            float speed = animal.speed * (flapping ? 1f : 0.8f);
            // Heading is an angle in radians: its cosine scales forward speed and its sine the
            // vertical speed. Flapping adds a slight climb (-0.12 × speed), and gliding at 80%
            // speed adds a sink (+0.3 × speed).
            animal.x += animal.dir * speed * Mathf.Cos(animal.heading) * seconds;
            animal.y += (speed * Mathf.Sin(animal.heading) + (flapping ? -0.12f : 0.3f) * animal.speed) * seconds;
            if (flapping)
            {
                int beat = (int)animal.phase;
                animal.phase += seconds * animal.rate;
                if (animal.phase >= animal.left)
                {
                    // Clamping phase to the full beat count keeps Fliers from reporting partial
                    // beats past the end of the burst.
                    animal.phase = animal.left;
                    var flight = ButterflyFlight(animal.look);
                    Begin(animal, Act.Glide, 0);
                    animal.hold = Range(animal.draw, flight.minGlide, flight.maxGlide);
                    return;
                }
                // Each time phase crosses a whole beat, there is a one-in-three chance the heading
                // turns by up to ±0.35, kept within ±0.8.
                if ((int)animal.phase > beat && animal.draw.Next(3) == 0)
                    animal.heading = Mathf.Clamp(animal.heading + Range(animal.draw, -0.35f, 0.35f), -0.8f, 0.8f);
            }
            else if (animal.actTime >= animal.hold)
            {
                StartBurst(animal, bands);
            }
        }

        /// <summary>
        /// Vertical bob while flapping: the look's bob share times span times a sine that completes
        /// one cycle per beat; 0 while gliding.
        /// </summary>
        private static float ButterflyBob(Animal animal, float span)
        {
            if (animal.act != Act.Flap)
                return 0f;
            return ButterflyFlight(animal.look).bob * span * Mathf.Sin(2f * Mathf.PI * animal.phase);
        }

        /// <summary>
        /// True once the animal has fully passed the far edge it walks toward, by 10 units.
        /// Half-widths are 1.2 m for goats, 0.5 m for chickens and 60 units for fliers.
        /// </summary>
        private bool Gone(Animal animal, Bands bands)
        {
            float half = animal.kind == Kind.Goat ? 1.2f * bands.unitsPerMetre
                : animal.kind == Kind.Chicken ? 0.5f * bands.unitsPerMetre
                : 60f;
            if (animal.dir <= 0)
                return animal.x + half < -10f;
            return animal.x - half > bands.width + 10f;
        }

        private void Draw(Bands bands, bool edgeFade)
        {
            Sprites.Clear();
            Shadows.Clear();
            // Sorts ground animals before fliers, then by lane ascending, so nearer (lower) lanes
            // come later. The id tie-break keeps the order fixed, since List.Sort isn't stable.
            animals.Sort((a, b) =>
            {
                if (IsGround(a) != IsGround(b))
                    return !IsGround(a) ? 1 : -1;
                int byLane = a.lane.CompareTo(b.lane);
                return byLane == 0 ? a.id.CompareTo(b.id) : byLane;
            });
            foreach (Animal animal in animals)
            {
                // Fades in linearly over fadeIn seconds from birth; for example, 0.25 s into a 0.5
                // s fade gives alpha 0.5.
                float alpha = animal.fadeIn > 0f ? Mathf.Clamp01((time - animal.born) / animal.fadeIn) : 1f;
                if (IsGround(animal))
                    DrawOnGround(animal, bands, alpha, edgeFade);
                else
                    DrawFlier(animal, bands, alpha, edgeFade);
            }
        }

        private static bool IsGround(Animal animal)
        {
            return animal.kind == Kind.Chicken || animal.kind == Kind.Goat;
        }

        /// <summary>
        /// Edge fade factor: 0 while the body's half-width touches an edge, rising to 1 once it is
        /// EdgeFade units clear. For example, x 60 and half 20 give (60 - 20) / 48 ≈ 0.83.
        /// </summary>
        private static float FadeAtEdges(float x, float half, Bands bands, bool on)
        {
            if (!on)
                return 1f;
            return Mathf.Clamp01((Mathf.Min(x, bands.width - x) - half) / EdgeFade);
        }

        /// <summary>
        /// A bird or butterfly: one sprite at its own height, tilted a little along its heading,
        /// kept inside its band (birds the bird band, butterflies the fly band); the height it is
        /// drawn at is kept in drawnY. Fliers cast no shadow.
        /// </summary>
        private void DrawFlier(Animal animal, Bands bands, float alpha, bool edgeFade)
        {
            CritterSheet.Clip clip = animal.clip;
            float scale = bands.unitsPerMetre / clip.pixelsPerMetre;
            bool bird = animal.kind == Kind.Bird;
            alpha *= FadeAtEdges(animal.x, (bird ? 0.4f : 0.12f) * bands.unitsPerMetre, bands, edgeFade);
            if (alpha <= 0f)
                return;
            Sprites.Add(new Sprite
            {
                frame = clip.At(animal.clipTime),
                at = new Vector2(animal.x, animal.y),
                scale = scale,
                angle = -animal.heading * animal.dir * (bird ? 0.5f : 0.3f),
                mirror = animal.dir < 0,
                alpha = alpha,
            });
            float shift = Hold(bird ? bands.birdTop : bands.flyTop, bird ? bands.birdBottom : bands.flyBottom, Sprites.Count - 1, 1);
            animal.drawnY = animal.y + shift;
        }

        private void DrawOnGround(Animal animal, Bands bands, float alpha, bool edgeFade)
        {
            CritterSheet.Clip clip = animal.clip;
            // Scales clip pixels to screen units through the two pixels-per-metre figures, 4%
            // larger per lane unit so nearer lanes look closer.
            float scale = bands.unitsPerMetre / clip.pixelsPerMetre * (1f + 0.04f * animal.lane);
            float y = GroundAt(bands, animal.x) + animal.lane * LaneDrop * bands.unitsPerMetre * 0.919f;
            // Tilts the sprite to the ground slope sampled 4 units either side, damped to 70% for
            // goats and 40% for chickens.
            float angle = Mathf.Atan((GroundAt(bands, animal.x + 4f) - GroundAt(bands, animal.x - 4f)) / 8f)
                * (animal.kind == Kind.Goat ? 0.7f : 0.4f);
            float shadowWidth = (animal.kind == Kind.Goat ? 1.05f : 0.34f) * bands.unitsPerMetre;
            alpha *= FadeAtEdges(animal.x, shadowWidth * 0.5f, bands, edgeFade);
            // A fully faded animal adds neither a shadow nor sprites.
            if (alpha <= 0f)
                return;
            Shadows.Add(new Shadow
            {
                centre = new Vector2(animal.x, y + 0.01f * bands.unitsPerMetre),
                width = shadowWidth,
                height = shadowWidth * 0.16f,
                alpha = 0.32f * alpha,
            });
            var at = new Vector2(animal.x, y);
            bool blending = animal.last != null && animal.since < BlendSeconds;
            // During a crossfade, the old clip's frozen frame goes in first with alpha falling to
            // 0 over BlendSeconds, and the new frame comes after it at full alpha.
            if (blending)
            {
                Sprites.Add(new Sprite
                {
                    frame = animal.last.At(animal.lastTime),
                    at = at,
                    scale = scale,
                    angle = angle,
                    mirror = animal.dir < 0,
                    alpha = alpha * (1f - animal.since / BlendSeconds),
                });
            }
            Sprites.Add(new Sprite
            {
                frame = clip.At(animal.clipTime),
                at = at,
                scale = scale,
                angle = angle,
                mirror = animal.dir < 0,
                alpha = alpha,
            });
            // Keeps this animal's one or two sprites inside the ground band; the shadow is already
            // added and isn't moved.
            Hold(bands.groundTop, bands.groundBottom, Sprites.Count - 1, blending ? 2 : 1);
        }

        // Keeps the last sprites of one animal inside the band, dropping them if they
        // cannot fit; returns the vertical shift applied.
        private float Hold(float top, float bottom, int lastIndex, int count)
        {
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            for (int i = lastIndex - count + 1; i <= lastIndex; i++)
            {
                Rect bounds = Bounds(Sprites[i]);
                minY = Mathf.Min(minY, bounds.yMin);
                maxY = Mathf.Max(maxY, bounds.yMax);
            }
            // Shifts down when the top pokes above the band and up when the bottom pokes below it.
            // For example, top 620 and minY 600 give +20.
            float shift = minY < top ? top - minY : maxY > bottom ? bottom - maxY : 0f;
            if (maxY - minY > bottom - top)
            {
                Sprites.RemoveRange(lastIndex - count + 1, count);
                return 0f;
            }
            if (shift == 0f)
                return 0f;
            for (int i = lastIndex - count + 1; i <= lastIndex; i++)
            {
                Sprite sprite = Sprites[i];
                // Sprite is a struct, so the changed copy has to be written back into the list.
                sprite.at.y += shift;
                Sprites[i] = sprite;
            }
            return shift;
        }

        /// <summary>
        /// Fills corners with the frame's four corners on screen: offsets from the pivot in frame
        /// pixels, mirrored about the pivot when needed, rotated by angle, scaled, then moved to
        /// at. The order is left-bottom, right-bottom, right-top, left-top.
        /// </summary>
        public static void Corners(Sprite sprite, Vector2[] corners)
        {
            Rect rect = sprite.frame.rect;
            Vector2 pivot = sprite.frame.pivot;
            // Mirroring swaps the sides about the pivot, so a pivot at x 10 of a 40-wide frame
            // spans -30..10 instead of -10..30.
            float left = sprite.mirror ? pivot.x - rect.width : -pivot.x;
            float right = sprite.mirror ? pivot.x : rect.width - pivot.x;
            float bottom = -pivot.y;
            float top = rect.height - pivot.y;
            float cos = Mathf.Cos(sprite.angle);
            float sin = Mathf.Sin(sprite.angle);
            Vector2 Place(float x, float y)
            {
                return sprite.at + sprite.scale * new Vector2(x * cos - y * sin, x * sin + y * cos);
            }
            corners[0] = Place(left, bottom);
            corners[1] = Place(right, bottom);
            corners[2] = Place(right, top);
            corners[3] = Place(left, top);
        }

        /// <summary>
        /// Axis-aligned box around the rotated corners, written into the shared scratch array and
        /// reduced to min and max.
        /// </summary>
        public static Rect Bounds(Sprite sprite)
        {
            Corners(sprite, scratch);
            Vector2 min = Vector2.Min(Vector2.Min(scratch[0], scratch[1]), Vector2.Min(scratch[2], scratch[3]));
            Vector2 max = Vector2.Max(Vector2.Max(scratch[0], scratch[1]), Vector2.Max(scratch[2], scratch[3]));
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private static readonly Vector2[] scratch = new Vector2[4];

        /// <summary>
        /// Per-animal state shared by movers and drawers. left holds the remaining loop cycles or
        /// beats, phase the beats done, hold the length of the current bound or glide, and draw the
        /// animal's own random stream.
        /// </summary>
        private sealed class Animal
        {
            public Kind kind;
            public string look;
            public int dir;
            public float x;
            public float y;
            public float lane;
            public float born;
            public float fadeIn;
            public Act act;
            public CritterSheet.Clip clip;
            public CritterSheet.Clip last;
            public float clipTime;
            public float lastTime;
            public int left;
            public float phase;
            public float actTime;
            public float hold;
            public float wobble1;
            public float wobble2;
            public float speed;
            public float heading;
            public float rate;
            public float drawnY;
            public bool afterLeap;
            public int id;
            public System.Random draw;
            /// <summary>
            /// Starts well above BlendSeconds so a new animal never blends from a clip it never
            /// had.
            /// </summary>
            public float since = 99f;
        }

        private enum Act
        {
            Walk,
            Peck,
            Graze,
            Run,
            Jump,
            Flap,
            Bound,
            Glide,
        }

        /// <summary>
        /// Screen layout from Layout. All values are in screen units with y growing downward,
        /// except unitsPerMetre, which converts metres to units, and ground, which says whether
        /// ground animals may spawn.
        /// </summary>
        public struct Bands
        {
            public float width;
            public float height;
            public Rect card;
            public bool ground;
            public float groundTop;
            public float groundBottom;
            public float groundLine;
            public float unitsPerMetre;
            public float hill;
            public float birdTop;
            public float birdBottom;
            public float flyTop;
            public float flyBottom;
            public float unitsPerPixel;
        }

        /// <summary>
        /// Read-only snapshot of one flier from Fliers; beats is the beat phase, and kind is the
        /// lower-cased kind name.
        /// </summary>
        public struct Flier
        {
            public int id;
            public string kind;
            public string look;
            public bool flapping;
            public float beats;
            public float beatHz;
            public float y;
            public float drawnY;
        }

        /// <summary>
        /// Order matters: Spawn uses these values as indexes into a four-slot array.
        /// </summary>
        private enum Kind
        {
            Chicken,
            Goat,
            Bird,
            Butterfly,
        }

        /// <summary>
        /// Ground shadow ellipse, with its centre, full width, height and opacity in screen units.
        /// </summary>
        public struct Shadow
        {
            public Vector2 centre;
            public float width;
            public float height;
            public float alpha;
        }

        /// <summary>
        /// One frame to draw, placed at its pivot with scale, rotation in radians, opacity and
        /// horizontal mirroring.
        /// </summary>
        public struct Sprite
        {
            public CritterSheet.Frame frame;
            public Vector2 at;
            public float scale;
            public float angle;
            public float alpha;
            public bool mirror;
        }
    }
}
