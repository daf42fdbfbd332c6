/*
 * Computes the poses of a flock of hens and one dog at any clock value by sampling their plans
 * afresh and layering reactions on top. Sample is the entry point. It builds the instant's frame
 * with At, then looks back through cached half-second grid frames to derive each hen's walk-away
 * offset and alertness from where the dog was. It then adds startles, other animals' bodies, hen
 * spacing and obstacle clearance over repeated passes before writing Chickens and Dog.
 * Frame-to-frame fields (lastT, lastOffsets, lastDogOffset, dodge, decor leashes) only feed
 * velocities and blends, while positions pushed by the dog come from the grid and clock-keyed hash
 * draws. Startle returns 0 until one Sample has run, and Pin and ForgetFrom drop cached frames
 * that no longer match.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Torlavex.Live
{
    /// The whole village at any instant, evaluated the same way live, paused or
    /// scrubbing backward: each hen is sampled from her plan, the dog from his walk.
    /// The dog's past is sampled on a half-second grid and hens react to where he
    /// was, so the answer never depends on when or how often you ask. Startles are
    /// blended in at question time, outside the grid.
    public sealed class AmbientScene
    {
        /// <summary>
        /// Grid frame index i stands for time i × 0.5 s. With MemorySeconds at 11, Sample looks
        /// through ceil(11 / 0.5) = 22 grid frames plus the live one.
        /// </summary>
        public const double GridSeconds = 0.5;
        public const double MemorySeconds = 11d;   // how far back a hen remembers the dog
        /// <summary>
        /// How fast a remembered push fades: each second since the grid frame takes 0.35 off the
        /// walk-away shortfall. For example, a 2 m shortfall seen 4 s ago still counts as 2 − 1.4 =
        /// 0.6 m. The same rate is handed to the startle poses.
        /// </summary>
        public const float WalkBack = 0.35f;
        /// <summary>
        /// Minimum centre-to-centre distance the spacing passes push any two hens apart to.
        /// </summary>
        public const float ChickenSpacing = 0.28f;
        public const float DogHalfLength = 0.24f;
        public const float DogRadius = 0.17f;
        /// <summary>
        /// Extra metre added to every body-grid query radius, on top of the reach measured in Build
        /// and the hen's or dog's own size.
        /// </summary>
        const float Slack = 1f;

        /// <summary>
        /// The dog's state as a function of time. When this is null, every dog step in Sample is
        /// skipped and the hens' look-back loop contributes nothing.
        /// </summary>
        readonly Func<double, DogState> dog;
        readonly IDogChases schedule;
        readonly ChickenFlock flock;
        readonly Func<Vector2, bool> blocked;
        /// <summary>
        /// Per-hen collision radius, 0.12 × the look's size, shared with Visits. The rooster flag
        /// widens alert range and enables the bug alert.
        /// </summary>
        readonly float[] radius;
        readonly bool[] rooster;
        readonly uint seed;

        /// <summary>
        /// Output of the last Sample: the dog's sampled state after dodging, clearance and
        /// reactions.
        /// </summary>
        public DogState Dog;
        public readonly ChickenState[] Chickens;
        /// <summary>
        /// Per-hen displacement from the sampled position. Sample rebuilds it from the remembered
        /// dog push each call, then every constraint pass adds to it.
        /// </summary>
        public readonly Vector2[] Offsets;
        /// <summary>
        /// Offsets from the previous Sample, so the change per second can be added to each hen's
        /// velocity.
        /// </summary>
        readonly Vector2[] lastOffsets;
        /// <summary>
        /// The dog's current sidestep around other bodies, eased toward the wanted value with a
        /// 0.45 s time constant.
        /// </summary>
        Vector2 dodge;
        readonly DecorLeash[] decorLeashes;
        DecorLeash dogDecorLeash;
        readonly Func<int, Func<Vector2, bool>> blockedFor;
        public readonly ChickenPerchVisits Visits;
        (Vector2 position, Vector2 forward)[] pins;
        /// <summary>
        /// The dog's total offset in the previous Sample, used the same way as lastOffsets.
        /// </summary>
        Vector2 lastDogOffset;

        /// No dog at all: the animals keep their places, offsets, startles and
        /// perches, and only the dog's contribution drops out.
        public bool HasDog => dog != null;
        /// <summary>
        /// Cached frames keyed by grid index and filled lazily by Grid. Sample evicts keys outside
        /// [index − back − 2, index + 2].
        /// </summary>
        readonly Dictionary<long, Frame> grid = new Dictionary<long, Frame>();
        readonly List<long> old = new List<long>();
        /// <summary>
        /// NaN means no Sample since construction or Forget. Frame time is then 0, and Startle
        /// refuses to start anything.
        /// </summary>
        double lastT = double.NaN;
        /// <summary>
        /// chased holds the hen targeted by a chase whose window covers t, or −1.
        /// </summary>
        struct Frame { public double t; public DogState dog; public ChickenState[] chickens; public int chased; }
        public float DogBirdInterest { get; private set; }
        public bool DogBirdRunning { get; private set; }
        /// <summary>
        /// How strongly the dog watches the most interesting non-hen body, set by React; 0 while he
        /// is chasing or busy with a hen.
        /// </summary>
        public float DogHerdWatch { get; private set; }

        // ---- startles: decorations, free to begin since the grid never sees them
        public double StartleNow;        // the scene's clock, for starting a startle
        /// <summary>
        /// Compared with StartleNow to give motion a clock when the scene clock itself stands still
        /// or runs backwards.
        /// </summary>
        double lastShown = double.NaN;   // the clock as of the previous frame
        /// <summary>
        /// Replaced as a whole array by Startle and by pruning. In place, only each entry's
        /// squawked flag changes.
        /// </summary>
        ChickenStartle[] startles = Array.Empty<ChickenStartle>();
        bool[] flyingNow = Array.Empty<bool>();    // who is away on wings, this blend
        bool[] walksBack = Array.Empty<bool>();    // who is walking off backwards
        Vector2[] flyWay = Array.Empty<Vector2>();  // the way, for running her off the edge
        float[] flySpeed = Array.Empty<float>();
        /// <summary>
        /// Filled once per startle when it begins; nothing here empties the list.
        /// </summary>
        public readonly List<(int chicken, int clip, float pitch)> Squawks = new List<(int, int, float)>();
        public const float LongestStartle = 24f;     // how long a startle may run
        /// <summary>
        /// Reused buffer for the live frame, so At allocates only for cached grid frames.
        /// </summary>
        ChickenState[] nowChickens = Array.Empty<ChickenState>();
        float[] alertBuffer = Array.Empty<float>();
        float[] interestBuffer = Array.Empty<float>();
        float[] eyeBuffer = Array.Empty<float>();
        float[] standBuffer = Array.Empty<float>();
        /// <summary>
        /// When the launch argument is present, every grid-based body pass is replayed as a full
        /// scan and the two results compared, counting into GridChecks and GridMismatches.
        /// </summary>
        static readonly bool CheckGrid = LaunchArguments.Has("-perfCacheCheck");
        public static long GridChecks, GridMismatches;
        (Vector2 offset, float alert) checkStart;
        readonly BodyGrid bodies = new BodyGrid();
        readonly List<int> near = new List<int>();

        /// <summary>
        /// One hen's scatter. start is StartleNow plus the plan's delay. way and distance are the
        /// cleared direction and length for a flying startle; otherwise way is the raw away
        /// direction and distance is 0.
        /// </summary>
        struct ChickenStartle
        {
            public int chicken;
            public double start;
            public Vector2 way;
            public float distance;
            public bool fly;
            public bool squawked;
            public AnimalStartle.ChickenPlan plan;
        }

        public AmbientScene(Func<double, DogState> dog, IDogChases schedule,
            ChickenFlock flock, Func<Vector2, bool> blocked, uint seed)
        {
            this.dog = dog;
            this.schedule = schedule;
            this.flock = flock;
            this.seed = seed;
            // A null obstacle test means nothing blocks.
            this.blocked = blocked ?? (_ => false);
            // A null flock gives zero hens, so the look loop below never runs.
            int n = flock?.Count ?? 0;
            Chickens = new ChickenState[n];
            Offsets = new Vector2[n];
            lastOffsets = new Vector2[n];
            radius = new float[n];
            rooster = new bool[n];
            for (int i = 0; i < n; i++)
            {
                ChickenLook look = flock.Look(i);
                radius[i] = 0.12f * look.Size; rooster[i] = look.IsRooster;
            }
            decorLeashes = new DecorLeash[n];
            // Stays null without a flock; Startle then falls back to the scene-wide obstacle test.
            if (flock != null) blockedFor = flock.BlockedFor;
            Visits = new ChickenPerchVisits(radius, seed);
        }

        /// <summary>
        /// Drops every cached frame and the last clock, so the next Sample rebuilds the grid and
        /// starts with a frame time of 0.
        /// </summary>
        public void Forget()
        {
            grid.Clear();
            lastT = double.NaN;
        }

        /// <summary>
        /// Copies the places, so later changes to the caller's list have no effect; null or empty
        /// unpins. Offsets and startles are cleared, with the flying and walking-back flags the
        /// startles left, and cached frames are forgotten because At bakes the pins into them.
        /// </summary>
        public void Pin(IReadOnlyList<(Vector2 position, Vector2 forward)> places)
        {
            pins = null;
            if (places != null && places.Count > 0)
            {
                pins = new (Vector2, Vector2)[places.Count];
                for (int i = 0; i < pins.Length; i++) pins[i] = places[i];
            }
            Array.Clear(Offsets, 0, Offsets.Length);
            startles = Array.Empty<ChickenStartle>();
            Array.Clear(flyingNow, 0, flyingNow.Length);
            Array.Clear(walksBack, 0, walksBack.Length);
            Forget();
        }

        /// A seek moves the clock, but the grid only learns that as you go:
        /// replaying a frame's state doesn't rewind the animals. So refusing
        /// to remember what came after the new clock is what keeps what you
        /// look at independent of the keys you pressed to get there.
        public void ForgetFrom(double t)
        {
            // Removes cached frames whose time is at or after t. For t = 3.2, frames 7 (3.5 s) and
            // up go while frame 6 (3.0 s) stays.
            old.Clear();
            foreach (long i in grid.Keys)
                if (i * GridSeconds >= t) old.Add(i);
            foreach (long i in old) grid.Remove(i);
        }

        // ----- the whole village at an instant (for the grid and the startles)
        Frame At(double t, ChickenState[] into = null)
        {
            // into is the reused live buffer. Grid frames pass nothing and get their own array,
            // since they are kept.
            int n = Chickens.Length;
            var f = new Frame { t = t, chickens = into ?? new ChickenState[n], chased = -1 };
            if (dog != null) f.dog = dog(t);
            for (int i = 0; i < n; i++) f.chickens[i] = flock.Sample(i, t);
            // Pinned hens take their fixed place and heading with every other field at its
            // default.
            if (pins != null)
                for (int i = 0; i < n && i < pins.Length; i++)
                    f.chickens[i] = new ChickenState { position = pins[i].position, forward = pins[i].forward };
            // Chases from 8 s back are scanned, and one counts until 6 s after its end. When
            // several match, the last one listed wins.
            if (schedule != null)
                foreach (var c in schedule.Chases(t - 8, t))
                    if (t >= c.start && t <= c.end + 6) f.chased = c.sim.Target;
            return f;
        }

        Frame Grid(long index)
        {
            // A frame is computed the first time its index is asked for and reused until evicted
            // or forgotten.
            if (!grid.TryGetValue(index, out Frame f)) grid[index] = f = At(index * GridSeconds);
            return f;
        }

        /// <summary>
        /// Runs the whole instant. decorations false skips decor, perch visits, squawks and startle
        /// pruning, which ApplyStartles treats as running off the main thread.
        /// </summary>
        public void Sample(double t, IReadOnlyList<AmbientBody> others, bool decorations = true)
        {
            int n = Chickens.Length;
            if (nowChickens.Length != Chickens.Length) nowChickens = new ChickenState[Chickens.Length];
            Frame now = At(t, nowChickens);
            DecorSpace decor = decorations ? DecorSpace.Active : null;
            // Visits advance by the real frame time clamped to 0–0.2 s, and by 0 on the first
            // Sample.
            if (decor != null && flock != null)
                Visits.Apply(t, double.IsNaN(lastT) ? 0f : (float)Math.Clamp(t - lastT, 0, 0.2),
                    now.chickens, Chickens, decor, blockedFor, schedule);

            // For example, t = 7.3 gives index 14 (7.0 s) and back = 22.
            long index = (long)Math.Floor(t / GridSeconds);
            int back = (int)Math.Ceiling(MemorySeconds / GridSeconds);   // grid steps a hen looks through
            old.Clear();
            // With index 14 this keeps frames −10 to 16. That is the 22-step look-back plus two
            // frames of slack either side for small moves of the clock.
            foreach (long i in grid.Keys)
                if (i < index - back - 2 || i > index + 2) old.Add(i);
            foreach (long i in old) grid.Remove(i);

            Dog = now.dog;

            // Buffers are reallocated only when the hen count changes; their contents are
            // overwritten below.
            if (alertBuffer.Length != n)
            {
                alertBuffer = new float[n];
                interestBuffer = new float[n];
                eyeBuffer = new float[n];
                standBuffer = new float[n];
            }
            float[] alert = alertBuffer;
            float bugAlert = 0; Vector2 bugAt = Vector2.zero;
            float[] interest = interestBuffer;
            float[] eye = eyeBuffer;
            float[] stand = standBuffer;
            for (int i = 0; i < n; i++)
            {
                Vector2 around = Vector2.zero; float walk = 0, lookA = 0, alertI = 0, standI = 0;
                // back1 = −1 is the live frame, and 0 to 22 walk back through grid frames 14, 13,
                // …, −8 for t = 7.3. Frame −8 (−4.0 s) is 11.3 s old, so it is skipped as past
                // memory.
                for (int back1 = -1; back1 <= back; back1++)
                {
                    Frame f = back1 < 0 ? now : Grid(index - back1);
                    float dt = (float)(t - f.t);
                    if (dt < 0 || dt > MemorySeconds || dog == null) continue;
                    ChickenState hen = f.chickens[i];
                    DogState d = f.dog;
                    // gap is the clearance between the dog's capsule and the hen's circle at that
                    // instant; away is the unit direction from his spine toward her.
                    float gap = Gap(DogCapsule(d), hen.position, radius[i], out Vector2 away);
                    float speed = hen.velocity.magnitude;
                    bool frisky = hen.running || hen.flapping || speed > 1.2f;   // the watching animal
                    // Ramps from 0 at 16 m to 1 at 2.5 m.
                    float sight = Smooth(16f, 2.5f, gap);
                    // The dog's interest in this hen. Within 8 m it always counts; farther out,
                    // only for hens whose draw for that 40-second slot falls below 0.7. A moving
                    // hen scores 0.25 + 0.6 × sight, a still one 0.55 × sight.
                    float orient = gap < 8f || Unit(i, (long)Math.Floor(f.t / 40), 1) < 0.7f
                        ? (speed > 0.08f ? 0.25f + 0.6f * sight : 0.55f * sight)
                        : 0f;
                    // A running, flapping or fast hen that is not the chase target draws interest
                    // rising from 7 m to full at 5 m.
                    if (frisky && i != f.chased) orient = Mathf.Max(orient, Smooth(7f, 5f, gap));
                    // Remembered interest fades by 1 every 6 s of age, and the strongest over all
                    // frames is kept.
                    standI = Mathf.Max(standI, orient - dt / 6f);

                    // The chased hen and perched hens keep their interest entries but get no
                    // walk-away, alert or scatter from the dog.
                    if (i == f.chased || hen.perched) continue;
                    Flight(d, hen.position, out float walkAway, out float alertAt, out float scatterAt);
                    // 1 when the dog walks straight at her, 0 when moving across or away; it
                    // raises the walk-away distance by up to 60 %.
                    float pace = d.velocity.sqrMagnitude > 0.01f
                        ? Mathf.Clamp01(Vector2.Dot(d.velocity.normalized, -away)) : 0;
                    walkAway *= 1f + 0.6f * pace;
                    // Example: dog at 1.5 m/s gives walkAway ≈ 2.19 m, which ×1.6 = 3.5 m when he
                    // heads straight at her. At gap 1 m the shortfall is 2.5 m (capped at 3.5),
                    // less 0.35 × 2 s of age = 1.8 m.
                    float w = Mathf.Min(walkAway - gap, 3.5f) - WalkBack * dt;
                    // Only the strongest remembered push counts, together with its direction, so
                    // old pushes never add up.
                    if (w > walk) { walk = w; around = away; }
                    // Alert rises as the gap shrinks from alertAt to 0.6 × alertAt, fading 1 per 8
                    // s; roosters start looking at 1.5 × the distance.
                    lookA = Mathf.Max(lookA, Smooth(alertAt * (rooster[i] ? 1.5f : 1f), alertAt * 0.6f, gap) - dt / 8f);
                    // Only dog positions from the last 1.5 s inside scatter range make her run or
                    // flap.
                    if (dt < 1.5f && gap < scatterAt) alertI = Mathf.Max(alertI, 1f - dt / 1.5f);
                    // A rooster within 10 m of a dog faster than 1.8 m/s, whose 30-second-slot
                    // draw is under 0.6, raises the bug alert. The freshest such sighting wins,
                    // placed at the rooster's live position.
                    if (rooster[i] && d.velocity.magnitude > 1.8f && gap < 10f
                        && Unit(i, (long)Math.Floor(f.t / 30), 2) < 0.6f && 1f - dt / 10f > bugAlert)
                    { bugAlert = 1f - dt / 10f; bugAt = now.chickens[i].position; }
                }
                // Offsets start over here from the remembered push alone, so earlier Samples'
                // constraint moves never carry forward.
                Offsets[i] = around * Mathf.Max(0f, walk);
                alert[i] = Mathf.Clamp01(lookA);
                interest[i] = Mathf.Clamp01(standI);
                // Eye and stand are drawn per hen per 40-second bout, more often while she is on
                // the move, and only show once interest passes about 0.62 or 0.72.
                long bout = (long)Math.Floor(t / 40);
                bool onTheMove = now.chickens[i].running || now.chickens[i].flapping;
                eye[i] = Unit(i, bout, 3) < (onTheMove ? 0.5f : 0.25f) ? Smooth(0.62f, 0.82f, interest[i]) : 0f;
                stand[i] = Unit(i, bout, 4) < (onTheMove ? 0.5f : 0.15f) ? Smooth(0.72f, 0.92f, interest[i]) : 0f;
                Chickens[i] = now.chickens[i];
                // Recent scatter makes her run above 0.2 and flap above 0.6, but never flap while
                // perched.
                Chickens[i].running |= alertI > 0.2f;
                Chickens[i].flapping |= alertI > 0.6f && !now.chickens[i].perched;
            }
            // Startles come after the dog's push, so a startle's distance only wins where it
            // reaches farther.
            if (startles.Length > 0) ApplyStartles(now, alert, decorations);
            // The bug alert spreads to every hen near the rooster, full within 3 m and none beyond
            // 8 m.
            if (bugAlert > 0)
                for (int i = 0; i < n; i++)
                    alert[i] = Mathf.Max(alert[i], bugAlert * Smooth(8f, 3f,
                        Vector2.Distance(now.chickens[i].position, bugAt)));

            // Build returns false for fewer than 12 bodies, when the grid is switched off, or on
            // non-finite input. Every body pass then uses the full scan.
            bool clearNear = others != null && bodies.Build(others);
            if (others != null)
                for (int i = 0; i < n; i++)
                    if (!now.chickens[i].perched)       // night: tucked in for the dark
                    {
                        // StepAsideNear hands back false after restoring the hen's offset and
                        // alert when a move carried her past what the query covered. The full scan
                        // then repeats the pass from the same start.
                        if (clearNear && StepAsideNear(i, now.chickens[i].position, others, alert))
                        {
                            if (CheckGrid) CheckStepAside(i, now.chickens[i].position, others, alert);
                        }
                        else
                        {
                            Vector2 p = now.chickens[i].position + Offsets[i];
                            foreach (AmbientBody b in others)
                                StepAside(i, now.chickens[i].position, b, ref p, alert);
                        }
                    }

            // React runs before the dog's position is cleared, so it reads the sampled pose with
            // the hens' final interest.
            if (dog != null) React(ref Dog, now, interest, eye, stand, others, t);

            // Frame time is 0 on the first Sample, after Forget, and when the clock stands still
            // or goes back.
            float frameTime = double.IsNaN(lastT) ? 0f : (float)Math.Clamp(t - lastT, 0, 0.2);
            // When the clock gives no time but pins or startles keep things moving, the startle
            // clock's step (clamped to 0.2 s) drives the velocities instead.
            float offClock = frameTime > 0 ? frameTime
                : MovesOffTheClock && !double.IsNaN(lastShown) ? (float)Math.Clamp(StartleNow - lastShown, 0, 0.2) : 0f;
            if (dog != null && others != null && others.Count > 0)
            {
                Vector2 wanted = Dodge(Dog, others);
                // With frameTime 0.1 s, glance ≈ 0.80, so the dodge closes 20 % of the way to the
                // wanted sidestep. A zero frame time jumps straight to it.
                float glance = Mathf.Exp(-frameTime / 0.45f);
                dodge = frameTime > 0 ? Vector2.Lerp(dodge, wanted, 1f - glance) : wanted;
            }
            else dodge = Vector2.zero;
            // The dog's working position through the passes; it is written back to Dog only after
            // all of them.
            Vector2 dogAt = Dog.position + dodge;
            // Six relaxation passes: each constraint can undo another, and repeating them lets
            // spacing, dog, body and obstacle clearance settle together.
            for (int pass = 0; pass < 6; pass++)
            {
                for (int i = 0; i < n; i++)
                {
                    Vector2 p = now.chickens[i].position + Offsets[i];
                    float moveI = now.chickens[i].perched ? 0.05f : 1f;
                    for (int j = i + 1; j < n; j++)
                    {
                        // When exactly one of the pair uses live or roams, that hen alone absorbs
                        // the whole overlap and the other stays put.
                        bool iHead = flock.UsesLive(i) || flock.Roams(i);
                        bool jHead = flock.UsesLive(j) || flock.Roams(j);
                        bool oneLive = iHead != jHead;
                        Vector2 gapBy = now.chickens[j].position + Offsets[j] - p;
                        // Negative means overlap. Two free hens 0.2 m apart have a shortfall of
                        // −0.08, and each moves 0.04 × 1.02 apart. A perched hen (weight 0.05)
                        // against a free one takes only 0.05 / 1.05 of it.
                        float shortfall = gapBy.magnitude - ChickenSpacing;
                        if (shortfall >= 0) continue;
                        // Hens on the same spot part along a fixed per-pair direction instead of a
                        // zero vector.
                        Vector2 dir = gapBy.sqrMagnitude > 1e-10f ? gapBy / gapBy.magnitude : Spread(i, j);
                        float moveJ = now.chickens[j].perched ? 0.05f : 1f;
                        if (oneLive)
                        {
                            if (iHead) Offsets[i] += dir * (shortfall * 1.02f);
                            else Offsets[j] -= dir * (shortfall * 1.02f);
                        }
                        else
                        {
                            Offsets[i] += dir * (shortfall * moveI / (moveI + moveJ) * 1.02f);
                            Offsets[j] -= dir * (shortfall * moveJ / (moveI + moveJ) * 1.02f);
                        }
                        // Hen i's position is refreshed so later pairs in this pass see her moved
                        // place.
                        p = now.chickens[i].position + Offsets[i];
                    }
                }
                if (dog != null)
                {
                    // The dog's capsule sits at his dodged position, with a 0.03 m margin. A
                    // perched hen pushes the dog off her instead of moving herself.
                    Shape clear = DogCapsule(Dog);
                    clear.position = dogAt;
                    for (int i = 0; i < n; i++)
                    {
                        Vector2 gap_ = now.chickens[i].position + Offsets[i];
                        float shortfall = Gap(clear, gap_, radius[i], out Vector2 away) - 0.03f;
                        if (shortfall >= 0) continue;
                        if (now.chickens[i].perched) dogAt += away * shortfall * 1.02f;
                        else Offsets[i] -= away * shortfall * 1.02f;
                    }
                }
                // Only unperched hens yield to other bodies; the dog then yields to them too, with
                // a 0.05 m margin.
                if (others != null && clearNear)
                {
                    for (int i = 0; i < n; i++)
                    {
                        if (now.chickens[i].perched) continue;
                        Vector2 left = Offsets[i];
                        // The grid pass restores the offset and reports false when it cannot
                        // finish, so the scan below always starts from the same place.
                        if (KeepClearNear(i, now.chickens[i].position, others))
                        {
                            if (CheckGrid) CheckKeepClear(i, now.chickens[i].position, others, left);
                        }
                        else foreach (AmbientBody b in others) KeepClear(i, now.chickens[i].position, Capsule(b));
                    }
                    if (dog != null && !DogClearNear(ref dogAt, others))
                        foreach (AmbientBody b in others) DogClear(ref dogAt, Capsule(b));
                }
                else if (others != null)
                {
                    foreach (AmbientBody b in others)
                    {
                        Shape clear = Capsule(b);
                        for (int i = 0; i < n; i++)
                            if (!now.chickens[i].perched) KeepClear(i, now.chickens[i].position, clear);
                        if (dog != null) DogClear(ref dogAt, clear);
                    }
                }
                // Runs after every push in the pass, halving any offset that would put a hen
                // inside an obstacle.
                for (int i = 0; i < n; i++)         // last of all: nothing buries a hen
                    Offsets[i] = Clear(now.chickens[i].position, Offsets[i], flock.BlockedFor(i));
                // Here the dog yields with no margin, one hen at a time, his capsule moving after
                // each push so the next hen is tested against his new place.
                if (dog != null)                    // and the dog keeps clear of the hens
                {
                    Shape clear = DogCapsule(Dog);
                    clear.position = dogAt;
                    for (int i = 0; i < n; i++)
                    {
                        Vector2 gap_ = now.chickens[i].position + Offsets[i];
                        float shortfall = Gap(clear, gap_, radius[i], out Vector2 away);
                        if (shortfall >= 0) continue;
                        dogAt += away * shortfall * 1.02f;
                        clear.position = dogAt;
                    }
                }
                // The dog's total displacement is halved the same way until his spot is clear of
                // obstacles.
                if (dog != null) dogAt = Dog.position + Clear(Dog.position, dogAt - Dog.position, blocked);
            }
            if (decor != null)
                for (int i = 0; i < n; i++)
                {
                    ChickenState state = now.chickens[i];
                    // A hen aloft on a perch visit drops her leash, so it restarts from zero when
                    // she lands.
                    if (Visits.Aloft(i)) decorLeashes[i] = default;
                    else if (!state.wall)   // never on the barn wall
                    {
                        // Decor returns a further displacement for this frame. A perched or
                        // flapping hen passes her height, a grounded one 0. The result is cleared
                        // against her obstacles again.
                        Vector2 land = decor.Step(ref decorLeashes[i], state.position + Offsets[i], radius[i],
                            frameTime, state.perched || state.flapping ? state.height : 0f);
                        Offsets[i] = Clear(state.position, Offsets[i] + land, flock.BlockedFor(i));
                    }
                }
            // The dog takes the same decor step, with a fixed 0.325 m radius and height 0.
            if (dog != null && decor != null)
                dogAt = Dog.position + Clear(Dog.position,
                    dogAt + decor.Step(ref dogDecorLeash, dogAt, 0.325f, frameTime, 0f) - Dog.position, blocked);
            if (dog != null)
            {
                // His offset's change per second joins his velocity only below 6 m/s (36 = 6²), so
                // a sudden shove does not read as a run.
                Vector2 through = dogAt - Dog.position;  // where the offset put him: it adds to his velocity
                Dog.position = dogAt;
                if (frameTime > 0 && ((through - lastDogOffset) / frameTime).sqrMagnitude < 36f)
                    Dog.velocity += (through - lastDogOffset) / frameTime;
                lastDogOffset = through;
            }

            for (int i = 0; i < n; i++)
            {
                ChickenState c = Chickens[i];
                // A hen aloft keeps her sampled position: every offset is discarded.
                if (Visits.Aloft(i)) Offsets[i] = Vector2.zero;
                c.position += Offsets[i];
                if (c.perched && !c.wall)
                {
                    // A decor leash displaced by 0.3 m or more takes her off the perch. At 0.15 m
                    // her height halves and she stays perched.
                    float relaxed = Mathf.Clamp01(decorLeashes[i].Offset.magnitude / 0.3f);
                    c.height *= 1f - relaxed;
                    c.perched = relaxed < 1f;
                }
                // A hen flying off in a startle faces its way and gains its speed. Her offset
                // change is not added to her velocity.
                if (flyingNow.Length == n && flyingNow[i])
                {   // gone: she faces away, and her velocity runs her off
                    c.forward = flyWay[i];
                    c.velocity += flyWay[i] * flySpeed[i];
                    c.running = true;
                }
                else if (offClock > 0)
                {
                    // The offsets' own motion shows in the velocity, capped so a
                    // sudden shove doesn't read as a sprint.
                    Vector2 through = (Offsets[i] - lastOffsets[i]) / offClock;
                    // Above 6 m/s the jump is ignored entirely rather than capped.
                    if (through.sqrMagnitude < 36f)
                    {
                        c.velocity += through;
                        // A hen backing off in a startle faces along her velocity when it exceeds
                        // 0.1 m/s.
                        if (walksBack.Length == n && walksBack[i] && c.velocity.sqrMagnitude > 0.01f)
                            c.forward = c.velocity.normalized;   // walking off backwards
                        else if (through.sqrMagnitude > 0.04f)
                            c.forward = Vector2.Lerp(c.forward, c.velocity.normalized, 0.5f).normalized;
                        // Running switches on above 1.2 m/s but is never switched off here.
                        c.running |= c.velocity.magnitude > 1.2f;
                    }
                }
                c.alert = Mathf.Max(c.alert, alert[i]);
                // An alert of 1 cancels the peck outright; 0.5 halves it.
                c.peck *= 1f - c.alert;   // a glance isn't the start of a peck
                lastOffsets[i] = Offsets[i];
                Chickens[i] = c;
            }

            // Both clocks are stored only at the end, so everything above sees the previous
            // frame's values.
            lastT = t;
            lastShown = StartleNow;
        }

        /// <summary>Whether the village may still be moving while the clock isn't (or backwards):
        /// chickens pinned in place, or startles under way.</summary>
        public bool MovesOffTheClock => pins != null || startles.Length > 0;

        /// <summary>
        /// True when any chase overlapping the span targets this hen.
        /// </summary>
        bool Chased(int chicken, double from, double to)
        {
            if (schedule == null) return false;
            foreach (var c in schedule.Chases(from, to)) if (c.sim.Target == chicken) return true;
            return false;
        }

        // ----- the startles: plans and ways built once, the rest at the clock
        /// <summary>Whether a chicken is mid-startle right now.</summary>
        public bool Startled(int chicken)
        {
            foreach (ChickenStartle s in startles) if (s.chicken == chicken) return true;
            return false;
        }

        /// How many chickens are in the middle of being startled right now.
        public int StartledNow => startles.Length;

        /// Something fell near the flock: each chicken within reach squawks once (each fall
        /// heard once - AnimalStartle.Key), then scatters after its plan's start delay.
        /// Hens already mid-startle keep their own. Returns how many new startles began.
        public int Startle(Vector2 strike, string fall, uint seed)
        {
            // Reads Chickens as the last Sample left them, positions including offsets, so it
            // returns 0 before the first Sample.
            if (double.IsNaN(lastT) || flock == null) return 0;
            var now = new List<ChickenStartle>(startles);
            int were = 0;
            for (int i = 0; i < Chickens.Length; i++)
            {
                ChickenState c = Chickens[i];
                float toward = Vector2.Distance(c.position, strike);
                // Hens more than 15 m from the strike, or already mid-startle, are passed over.
                if (toward > 15f || Array.Exists(startles, s => s.chicken == i)) continue;
                // The same fall heard by the same chicken is one startle.
                string key = AnimalStartle.Key("chicken-" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), fall);
                AnimalStartle.ChickenPlan plan = AnimalStartle.Chicken(seed, key, toward);
                Vector2 away = AnimalStartle.Away(strike, c.position, seed, key);
                // A hen flies only from the ground: not perched, on the wall, away or aloft on a
                // visit. She must also have no chase targeting her from 8 s before the last Sample
                // to the longest startle after it.
                bool fly = !c.perched && !c.wall && !c.away && !Visits.Aloft(i)
                    && !Chased(i, lastT - 8f, lastT + LongestStartle);
                // The way is shortened to stay clear of obstacles. Pinned hens test against the
                // scene's obstacles, the others against their own when the flock provides them.
                var (way, distance) = fly
                    ? AnimalStartle.ClearWay(c.position, away, plan.distance,
                        i < (pins?.Length ?? 0) ? blocked : (blockedFor?.Invoke(i) ?? blocked))
                    : (away, 0f);
                // The start is put off by the plan's delay, so until then the pose comes back
                // inactive and the entry waits.
                now.Add(new ChickenStartle { chicken = i, start = StartleNow + plan.delay,
                    way = way, plan = plan, fly = fly, distance = distance });
                were++;
            }
            // The array is swapped only when something was added; existing entries are copied
            // across unchanged.
            if (were > 0) startles = now.ToArray();
            return were;
        }

        /// <summary>
        /// mainThread carries Sample's decorations flag. Only then are squawks emitted and finished
        /// startles pruned.
        /// </summary>
        void ApplyStartles(Frame now, float[] alert, bool mainThread)
        {
            int n = Chickens.Length;
            // These buffers are cleared every call; flying and walking-back state lives only for
            // this blend.
            if (flyingNow.Length != n) { flyingNow = new bool[n]; walksBack = new bool[n]; flyWay = new Vector2[n]; flySpeed = new float[n]; }
            Array.Clear(flyingNow, 0, n);
            Array.Clear(walksBack, 0, n);
            ChickenStartle[] all = startles;
            int done = 0;
            for (int k = 0; k < all.Length; k++)
            {
                ref ChickenStartle s = ref all[k];
                int chicken = s.chicken;
                // An entry for a hen index past the current count is counted as done and dropped
                // at the next prune.
                if (chicken >= n) { done++; continue; }   // a chicken the flock no longer has
                float at = (float)(StartleNow - s.start);
                bool fly = s.fly;
                AnimalStartle.ChickenPose pose = AnimalStartle.ChickenAt(s.plan, s.distance, fly, at, WalkBack);
                // The squawk is written through the ref, so the stored entry remembers it and
                // never squawks again.
                if (at >= 0 && !s.squawked && mainThread)       // an alarm squawk: once, when she starts to run
                {
                    s.squawked = true;
                    Squawks.Add((chicken, s.plan.clip, AnimalStartle.SquawkPitch(rooster[chicken], flock.Look(chicken).Size, s.plan.pitchJitter)));
                }
                // An inactive pose before its start is pending and kept. After its start it is
                // finished and counted for pruning.
                if (!pose.active) { if (at >= 0) done++; continue; }
                alert[chicken] = Mathf.Max(alert[chicken], pose.alert);
                if (fly)
                {
                    // The hen moves out along the startle's way only once that distance exceeds
                    // her current push, and never back toward it.
                    if (pose.along > Offsets[chicken].magnitude) Offsets[chicken] = s.way * pose.along;
                    ChickenState c = Chickens[chicken];
                    c.height = Mathf.Max(c.height, pose.height);
                    c.flapping |= pose.flying;
                    c.crouch = Mathf.Max(c.crouch, pose.crouch);
                    c.peck = 0;
                    Chickens[chicken] = c;
                    // Flying fills the per-hen way and speed used at the end of Sample. Otherwise
                    // she counts as backing off until she has covered the whole distance.
                    if (pose.flying) { flyingNow[chicken] = true; flyWay[chicken] = s.way; flySpeed[chicken] = pose.speed; }
                    else walksBack[chicken] = pose.along < s.distance;   // walking off backwards
                }
            }
            // Keeps entries that are still pending or still active; dropped hen indices go too.
            if (done > 0 && mainThread)   // off the main thread the list is left as it is
            {
                var left = new List<ChickenStartle>(all.Length - done);
                foreach (ChickenStartle s in all)
                {
                    ChickenStartle probe = s;
                    float at = (float)(StartleNow - probe.start);
                    if (probe.chicken >= n) continue;
                    if (at < 0 || AnimalStartle.ChickenAt(in probe.plan, probe.distance, probe.fly, at, WalkBack).active) left.Add(probe);
                }
                startles = left.ToArray();
            }
        }

        public float ChickenRadius(int chicken) => radius[chicken];

        /// <summary>Distance between a circle and the dog's body (negative: overlapping). For tests.</summary>
        public static float DogGap(DogState d, Vector2 p, float r) => Gap(DogCapsule(d), p, r, out _);

        /// <summary>Distance between a circle and another animal's body (negative: overlapping).</summary>
        public static float BodyGap(AmbientBody b, Vector2 p, float r) => Gap(Capsule(b), p, r, out _);

        /// <summary>Distance between the dog's body and another animal's (negative: overlapping).</summary>
        public static float DogBodyGap(DogState d, AmbientBody b)
            => CapsuleGap(Capsule(b), DogCapsule(d), out _);

        /// <summary>
        /// Replays the step-aside pass as a full scan from the saved start, counts a mismatch if
        /// the result differs in any way, then puts the grid pass's result back.
        /// </summary>
        void CheckStepAside(int i, Vector2 home, IReadOnlyList<AmbientBody> others, float[] alert)
        {
            (Vector2 offset, float alert) pose = (Offsets[i], alert[i]);
            Offsets[i] = checkStart.offset;
            alert[i] = checkStart.alert;
            Vector2 p = home + Offsets[i];
            foreach (AmbientBody b in others) StepAside(i, home, b, ref p, alert);
            GridChecks++;
            if (Offsets[i] != pose.offset || !alert[i].Equals(pose.alert)) GridMismatches++;
            (Offsets[i], alert[i]) = pose;
        }

        /// <summary>
        /// The same check for the keep-clear pass, starting from the offset the hen had before it.
        /// </summary>
        void CheckKeepClear(int i, Vector2 home, IReadOnlyList<AmbientBody> others, Vector2 start)
        {
            Vector2 pose = Offsets[i];
            Offsets[i] = start;
            foreach (AmbientBody b in others) KeepClear(i, home, Capsule(b));
            GridChecks++;
            if (Offsets[i] != pose) GridMismatches++;
            Offsets[i] = pose;
        }

        /// How many body tests have run: a hen against a body, or the dog against one.
        public long BodyTests { get; private set; }

        /// <summary>
        /// A hen is pushed out to exactly the clearance: 1 m from a cow, 0.6 m from other bodies.
        /// For example, 0.4 m from a cow she moves 0.6 m along the push. Her alert rises toward 0.5
        /// as the gap shrinks from 2.5 × clearance to clearance.
        /// </summary>
        void StepAside(int i, Vector2 home, AmbientBody body, ref Vector2 p, float[] alert)
        {
            BodyTests++;
            float clearance = body.cow ? 1f : 0.6f;    // a cow needs more room
            float shortfall = Gap(Capsule(body), p, radius[i], out Vector2 apart);
            if (shortfall < clearance)
            {
                Offsets[i] += apart * (clearance - shortfall);
                p = home + Offsets[i];
            }
            alert[i] = Mathf.Max(alert[i], 0.5f * Smooth(clearance * 2.5f, clearance, shortfall));
        }

        /// The same pass through the body grid. A body still unseen at the end - because an earlier
        /// step's move reached it - hands the whole pass back to the scan instead of half-doing it.
        bool StepAsideNear(int i, Vector2 home, IReadOnlyList<AmbientBody> others, float[] alert)
        {
            // Asks the grid for bodies within the widest step reach plus the hen's radius and the
            // slack. If she drifts more than 1 m from where the query was centred, the pass is
            // undone and false returned.
            Vector2 start = Offsets[i];
            float startAlert = alert[i];
            checkStart = (start, startAlert);
            Vector2 p = home + start, before = p;
            bodies.Query(before, bodies.StepReach + radius[i] + Slack, near);
            foreach (int b in near)
            {
                StepAside(i, home, others[b], ref p, alert);
                if ((p - before).sqrMagnitude > 1f)
                {
                    Offsets[i] = start;
                    alert[i] = startAlert;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Overlap plus a 0.02 m margin is pushed out with 2 % extra; a hen already clear does not
        /// move.
        /// </summary>
        void KeepClear(int i, Vector2 home, Shape shape)
        {
            BodyTests++;
            float shortfall = Gap(shape, home + Offsets[i], radius[i], out Vector2 apart) - 0.02f;
            if (shortfall < 0) Offsets[i] -= apart * shortfall * 1.02f;
        }

        /// <summary>
        /// Same pattern as StepAsideNear with the narrower clearance reach; only the offset needs
        /// restoring.
        /// </summary>
        bool KeepClearNear(int i, Vector2 home, IReadOnlyList<AmbientBody> others)
        {
            Vector2 start = Offsets[i];
            Vector2 hen = home + start;
            bodies.Query(hen, bodies.ClearReach + radius[i] + Slack, near);
            foreach (int body in near)
            {
                KeepClear(i, home, Capsule(others[body]));
                if ((home + Offsets[i] - hen).sqrMagnitude > 1f)
                {
                    Offsets[i] = start;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The dog's capsule is measured at the working position with a 0.05 m margin and moved by
        /// 1.02 × the overlap.
        /// </summary>
        void DogClear(ref Vector2 dogAt, Shape shape)
        {
            BodyTests++;
            Shape own = DogCapsule(Dog);
            own.position = dogAt;               // one measure, for hens and dog alike
            float shortfall = CapsuleGap(shape, own, out Vector2 apart) - 0.05f;
            if (shortfall < 0) dogAt -= apart * shortfall * 1.02f;
        }

        /// <summary>
        /// The query radius covers the dog's own half-length and radius on top of the widest body
        /// reach; a move over 1 m restores the start and returns false.
        /// </summary>
        bool DogClearNear(ref Vector2 dogAt, IReadOnlyList<AmbientBody> others)
        {
            Vector2 start = dogAt;
            Shape own = DogCapsule(Dog);
            bodies.Query(start, bodies.ClearReach + own.half + own.radius + 0.05f + Slack, near);
            foreach (int body in near)
            {
                DogClear(ref dogAt, Capsule(others[body]));
                if ((dogAt - start).sqrMagnitude > 1f)
                {
                    dogAt = start;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The hen with the greatest interest wins, the lowest index on ties. The three public
        /// readouts are set before any early return, so they hold even while he chases.
        /// </summary>
        void React(ref DogState d, Frame now, float[] interest, float[] eye, float[] stand, IReadOnlyList<AmbientBody> others, double t)
        {
            // the chicken the dog finds most interesting, and whether she's on the move
            int raised = -1; float strongest = 0;
            for (int i = 0; i < interest.Length; i++) if (interest[i] > strongest) { strongest = interest[i]; raised = i; }
            DogBirdInterest = strongest;
            DogBirdRunning = raised >= 0 && (now.chickens[raised].running || now.chickens[raised].flapping);
            DogHerdWatch = 0f;
            if (d.chasing || d.activity == "chase") return;
            // Above 0.6 m/s he counts as going somewhere, and the settling, standing and play-bow
            // reactions are skipped.
            bool walking = d.velocity.magnitude > 0.6f;         // actually somewhere, not pottering
            // A hen only takes over above 0.3 interest; below that he turns to other bodies.
            if (raised >= 0 && strongest > 0.3f)
            {
                Vector2 ground = now.chickens[raised].position + Offsets[raised];
                // He looks at her displaced position. Sniffing fades out between 0.3 and 0.6
                // interest, and wagging drops by up to 70 %.
                d.look = ground; d.sniff *= 1f - Smooth(0.3f, 0.6f, strongest); d.alert = Mathf.Max(d.alert, strongest);
                d.wag *= 1f - 0.7f * strongest;
                if (!walking)                       // standing still: he settles to watch
                {
                    // A dog fully resting on his side shifts to lying upright, with the side pose
                    // kept as the secondary blend and the main weight scaled by how interested he
                    // is.
                    bool resting = (d.pose == DogPose.Sit || d.pose == DogPose.Lie || d.pose == DogPose.LieSide) && d.pose2Weight < 0.01f;
                    if (d.pose == DogPose.LieSide && resting)
                    { float sit = Smooth(0.4f, 0.65f, strongest); d.pose2 = DogPose.LieSide; d.pose2Weight = d.poseWeight; d.pose = DogPose.Lie; d.poseWeight *= sit; }
                    float standing = 0; for (int i = 0; i < stand.Length; i++) standing = Mathf.Max(standing, stand[i]);
                    // The strongest stand among all hens lifts him out of sit or lie by lowering
                    // both pose weights; the play bow is left alone.
                    if (standing > 0 && d.pose != DogPose.Bow)
                    {
                        d.poseWeight *= 1 - standing; d.pose2Weight *= 1 - standing;
                        if (standing > 0.3f) d.action = DogAction.None;
                    }
                    // The strongest eye among all hens sets his stare and, above 0.3, cuts his
                    // panting and clears his action.
                    float eyed = 0; for (int i = 0; i < eye.Length; i++) eyed = Mathf.Max(eyed, eye[i]);
                    d.eye = Mathf.Max(d.eye, eyed);
                    if (eyed > 0.3f) { d.pant *= 1 - eyed; d.action = DogAction.None; }
                }
                return;
            }
            if (others == null) return;
            // Bodies that aren't hens: heads turn a long way off, a body facing him close up
            // draws a bark, and waiting near other animals is a reason to stretch.
            float looked = 0; Vector2? at = null; float challenge = 0; bool queues = false;
            // Other dogs are skipped. A cow scores up to 0.7 and other bodies up to 0.6, rising
            // from 15 m to 4 m.
            foreach (AmbientBody b in others)
            {
                if (b.dog) continue;
                float gap = Gap(DogCapsule(d), b.position, b.radius, out Vector2 wayOff);
                float look = Smooth(15f, 4f, gap) * (b.cow ? 0.7f : 0.6f);
                if (look > looked) { looked = look; at = b.position; }
                // A bark builds when the body's forward lies within about 46° of the direction
                // from it back to the dog, it is close, and he is still. Cows count from 5 m,
                // others from 3 m.
                if (Vector2.Dot(b.forward, -wayOff) > 0.7f && gap < (b.cow ? 5f : 3f) && !walking)
                    challenge = Mathf.Max(challenge, Smooth(b.cow ? 5f : 3f, b.cow ? 3.5f : 2f, gap));
                // A non-cow body 2 to 6 m off while he stands is what allows the stretch below.
                if (!b.cow && gap > 2f && gap < 6f && !walking) queues = true;
            }
            DogHerdWatch = looked;
            if (at.HasValue && looked > 0.3f && d.sniff < 0.5f)
            {
                d.look = at; d.alert = Mathf.Max(d.alert, looked);
            }
            d.bark = challenge;
            // A patient dog plays Bow: clock-keyed, not frame-keyed, so his motion
            // does not depend on when he decided to stop.
            long shuffle = (long)Math.Floor(t / 20.0);
            double T = t - shuffle * 20.0;
            if (queues && challenge < 0.3f && d.poseWeight < 0.1f && d.action == DogAction.None
                && T < 3 && Unit(-1, shuffle, 7) < 0.25f)
            { d.action = DogAction.Stretch; d.actionTime = (float)T; d.actionLength = 3f; d.playBow = true; d.wag = Mathf.Max(d.wag, 0.8f); }
        }

        static Vector2 Dodge(DogState d, IReadOnlyList<AmbientBody> others)
            => DodgeOf(d.position, d.forward, 1f, others, dogs: true);

        /// How far (and which way) a walking body steps aside from the bodies ahead of it,
        /// dogs included only when <paramref name="dogs"/> is set.
        public static Vector2 DodgeOf(Vector2 position, Vector2 forward, float size, IReadOnlyList<AmbientBody> others, bool dogs)
        {
            // side is forward turned 90° left. Bodies farther than 5 m (widened by their length)
            // or outside a window from just behind to 2.5 m ahead are ignored.
            forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector2.up;
            Vector2 side = new Vector2(-forward.y, forward.x);
            Vector2 dodge = Vector2.zero;
            foreach (AmbientBody b in others)
            {
                if (b.dog && !dogs) continue;
                Vector2 toB = b.position - position;      // distances ignore the body's height
                if (toB.sqrMagnitude > 25f + b.halfLength * b.halfLength * 4f) continue;
                float reach = (b.cow ? 1.2f : 0.6f) + b.radius + DogRadius * size;
                float ahead = Vector2.Dot(toB, forward);
                float aside = Vector2.Dot(toB, side);
                if (ahead < -b.halfLength - 0.5f || ahead > 2.5f + b.halfLength) continue;
                // Bodies beyond the reach to either side are ignored.
                if (Mathf.Abs(aside) > reach) continue;
                // Weight 1 for bodies close ahead, fading to 0 by 2.5 m past their half-length and
                // just behind the walker.
                float front = Smooth(2.5f + b.halfLength, 0.5f + b.halfLength, ahead) * Smooth(-b.halfLength - 0.5f, -b.halfLength + 0.2f, ahead);
                float onTheRight = aside >= 0 ? -1f : 1f;
                // A body on the left pushes right and vice versa, by how far inside the reach it
                // sits. Example: a 0.2 m body 1.5 m ahead and 0.3 m left gives reach 0.97 and
                // weight 0.5, so 0.335 m to the right.
                dodge += side * (onTheRight * (reach - Mathf.Abs(aside)) * front);
            }
            return dodge;
        }

        /// How far a dog-sized body must move to clear the other bodies (dogs or non-dogs, per
        /// <paramref name="dogs"/>, never <paramref name="self"/>), re-tested after each push
        /// for up to three passes. Between dogs the push runs centre to centre.
        public static Vector2 ClearOf(Vector2 position, Vector2 forward, float size, IReadOnlyList<AmbientBody> others, object self, bool dogs)
        {
            // Up to three passes, each ending early once nothing overlaps, and each pushing
            // against one body at a time in list order.
            Shape own = new Shape { position = position, forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector2.up, half = DogHalfLength * size, radius = DogRadius * size };
            float reach = own.half + own.radius + 0.05f;
            for (int pass = 0; pass < 3; pass++)
            {
                bool settled = true;
                foreach (AmbientBody b in others)
                {
                    // Only bodies of the asked kind count, and the body keyed as self is skipped.
                    if (b.dog != dogs || b.key == self) continue;
                    float near = reach + Mathf.Abs(b.halfLength) + Mathf.Abs(b.radius);
                    if ((b.position - own.position).sqrMagnitude > near * near) continue;
                    float margin = CapsuleGap(Capsule(b), own, out Vector2 apart) - 0.05f;
                    if (margin >= 0) continue;
                    if (dogs)
                    {
                        // Between dogs the push runs centre to centre. Coinciding centres split
                        // along x, the side set by comparing identity hash codes, so the two dogs
                        // go opposite ways.
                        float dir = RuntimeHelpers.GetHashCode(self) < RuntimeHelpers.GetHashCode(b.key) ? 1f : -1f;
                        apart = (own.position - b.position).sqrMagnitude > 1e-8f
                            ? (own.position - b.position).normalized : dir * Vector2.right;
                    }
                    own.position -= apart * margin * (dogs ? 1f : 1.02f); settled = false;
                }
                if (settled) break;
            }
            return own.position - position;
        }

        /// Halves an offset until the point it leads to is no longer blocked, giving up (zero)
        /// after six tries. An offset from a point already blocked is left as it is.
        public static Vector2 Clear(Vector2 from, Vector2 offset, Func<Vector2, bool> blocked)
        {
            // Zero offsets, offsets already landing clear, and starts already blocked come back
            // unchanged. A blocked 1 m offset whose half-length spot is free returns 0.5 m; after
            // six halvings (1/64) it gives up.
            if (offset.sqrMagnitude < 1e-8f || !blocked(from + offset) || blocked(from)) return offset;
            for (int i = 0; i < 6; i++)
            {
                offset *= 0.5f;
                if (!blocked(from + offset)) return offset;
            }
            return Vector2.zero;
        }

        /// How a hen reads the dog: how far off she wants him, when she looks up, and when she scatters.
        static void Flight(DogState d, Vector2 hen, out float walkAway, out float alertAt, out float scatterAt)
        {
            // Walk-away distance is 0.8 m for a still dog, 1.25 m at 1 m/s, 3.5 m at 2.2 m/s and 6
            // m from 4 m/s. A lying dog pulls it toward 0.5 m by his pose weight, and staring
            // holds it at 2.5 × eye at least.
            float walking = d.velocity.magnitude;
            walkAway = walking < 1 ? Mathf.Lerp(0.8f, 1.25f, walking)
                : walking < 2.2f ? Mathf.Lerp(1.25f, 3.5f, (walking - 1) / 1.2f) : Mathf.Lerp(3.5f, 6f, Mathf.Clamp01((walking - 2.2f) / 1.8f));
            bool lying = d.pose == DogPose.Lie || d.pose == DogPose.LieSide;
            float rested = lying ? d.poseWeight : 0;
            walkAway = Mathf.Lerp(walkAway, 0.5f, rested);
            walkAway = Mathf.Max(walkAway, 2.5f * d.eye);   // you don't lower your head right beside a hen
            alertAt = 2.3f * walkAway;
            // Hens scatter only from a dog above 1 m/s: 0.5 m at that pace, 1.5 m at 2.2 m/s, 5 m
            // from 4 m/s.
            scatterAt = walking < 1 ? 0 : walking < 2.2f ? Mathf.Lerp(0.5f, 1.5f, (walking - 1) / 1.2f) : Mathf.Lerp(1.5f, 5f, Mathf.Clamp01((walking - 2.2f) / 1.8f));
        }

        // ----- the dog's body as a capsule -----
        struct Shape { public Vector2 position, forward; public float half, radius; }
        /// <summary>
        /// The half-length stays fixed; the radius grows from 0.17 to 0.25 m as the side-lying pose
        /// blends in, whichever pose slot holds it.
        /// </summary>
        static Shape DogCapsule(DogState d)
        {   // lying on his side the ribcage spreads: the width is posed, not scaled
            bool side = d.pose == DogPose.LieSide;
            float rested = side ? d.poseWeight : d.pose2 == DogPose.LieSide ? d.pose2Weight : 0;
            return new Shape { position = d.position, forward = d.forward.sqrMagnitude > 1e-6f ? d.forward.normalized : Vector2.up,
                half = DogHalfLength, radius = DogRadius + 0.08f * rested };
        }
        /// <summary>
        /// A zero forward falls back to straight up, so the capsule's spine is always defined.
        /// </summary>
        static Shape Capsule(AmbientBody b)
            => new Shape { position = b.position, forward = b.forward.sqrMagnitude > 1e-6f ? b.forward.normalized : Vector2.up, half = b.halfLength, radius = b.radius };

        /// <summary>Distance between a circle of radius r at p and the capsule's spine.</summary>
        static float Gap(Shape s, Vector2 p, float r, out Vector2 away)
        {
            // The spine runs half a length either side of the centre. A point right on it is
            // pushed out sideways, to the spine's left.
            Vector2 a = s.position - s.forward * s.half, b = s.position + s.forward * s.half;
            Vector2 q = ClosestOnSegment(a, b, p);
            Vector2 d = p - q;
            float dist = d.magnitude;
            away = dist > 1e-6f ? d / dist : new Vector2(-s.forward.y, s.forward.x);
            return dist - r - s.radius;
        }

        /// Capsule vs capsule: the nearest of the endpoint-to-segment pairs, or zero where the
        /// spines cross, less both radii.
        static float CapsuleGap(Shape a, Shape b, out Vector2 apart)
        {
            // The gap is the nearest of the four endpoint-to-segment distances, less both radii.
            // apart points from a toward b; when the spines cross, the gap falls to zero minus the
            // radii but the direction stays that of the nearest pair.
            Vector2 a0 = a.position - a.forward * a.half, a1 = a.position + a.forward * a.half;
            Vector2 b0 = b.position - b.forward * b.half, b1 = b.position + b.forward * b.half;
            // closest points between two segments (clipped endpoint projections: exact enough for rounded bodies)
            float best = float.MaxValue; Vector2 direction = Vector2.right;
            Vector2 normal = new Vector2(-a.forward.y, a.forward.x);
            void Try(Vector2 p, Vector2 q)
            {
                Vector2 d = q - p;  // p on spine a, q on spine b
                float dist = d.magnitude;
                if (dist < best) { best = dist; direction = dist > 1e-6f ? d / dist : normal; }
            }
            Try(ClosestOnSegment(a0, a1, b0), b0); Try(ClosestOnSegment(a0, a1, b1), b1);
            Try(a0, ClosestOnSegment(b0, b1, a0)); Try(a1, ClosestOnSegment(b0, b1, a1));
            if (SegmentsCross(a0, a1, b0, b1)) best = 0f;
            apart = direction;
            return best - a.radius - b.radius;
        }

        /// <summary>Whether segment p0-p1 properly crosses segment q0-q1.</summary>
        static bool SegmentsCross(Vector2 p0, Vector2 p1, Vector2 q0, Vector2 q1)
        {
            // Needs a strict sign change on both segments, so touching ends and collinear overlaps
            // do not count as crossing.
            float Cross(Vector2 o, Vector2 e, Vector2 f) => (e.x - o.x) * (f.y - o.y) - (e.y - o.y) * (f.x - o.x);
            float d1 = Cross(q0, q1, p0), d2 = Cross(q0, q1, p1), d3 = Cross(p0, p1, q0), d4 = Cross(p0, p1, q1);
            return d1 * d2 < 0f && d3 * d4 < 0f;
        }

        static Vector2 ClosestOnSegment(Vector2 a, Vector2 b, Vector2 p)
        {
            Vector2 d = b - a;
            // A segment of near-zero length collapses to its first point.
            float t = d.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude) : 0;
            return a + d * t;
        }

        /// <summary>
        /// Smoothstep between the two edges; reversed edges ramp downward. For example, Smooth(16,
        /// 2.5, 9.25) = 0.5.
        /// </summary>
        static float Smooth(float from, float to, float x)
        {
            float t = Mathf.Clamp01((x - from) / (to - from));
            return t * t * (3f - 2f * t);
        }

        /// <summary>A fixed direction to part two chickens standing on the same spot.</summary>
        Vector2 Spread(int i, int j)
        {
            // The direction depends only on the pair's indices and the seed, so the same two hens
            // always part the same way.
            float a = Unit(i * 131 + j, 0L, 5) * Mathf.PI * 2;
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        }

        /// <summary>
        /// A repeatable value in [0, 1) from the scene seed, the hen (−1 for the dog), both halves
        /// of the slot and a salt. The salt keeps each use independent of the others.
        /// </summary>
        float Unit(int chicken, long slot, uint salt)
            => (float)AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(seed ^ 0xa3b1u, (uint)(chicken * unchecked((int)0x9E3779B1)) ^ (uint)slot, (uint)(slot >> 32), salt));

        /// <summary>
        /// Who is next to whom: a 4 m grid of the bodies, rebuilt each sample into storage that
        /// never shrinks, answering "who's within this radius of here" sorted by body index, so
        /// the loops that follow meet the same bodies in the same order a full scan would.
        /// </summary>
        public sealed class BodyGrid
        {
            const float Cell = 4f;
            const int MinBodies = 12;     // below this the build spends more than it saves

            /// <summary>Off with -ambientGrid off.</summary>
            public static bool Enabled { get; set; } = LaunchArguments.Value("-ambientGrid") != "off";

            /// <summary>Border slack for each sweep, derived from the bodies of the last build.</summary>
            public float StepReach { get; private set; }
            public float ClearReach { get; private set; }

            /// False when the crowd is too small, or something is not finite: the caller scans, as before.
            public bool Build(IReadOnlyList<AmbientBody> list)
            {
                // A crowd under 12 bodies, or the grid switched off by the launch argument, leaves
                // the caller to scan.
                if (list.Count < MinBodies || !Enabled) return false;
                float x0 = float.MaxValue, z0 = float.MaxValue, x1 = float.MinValue, z1 = float.MinValue;
                float maximumStepReach = 0, maximumClearReach = 0;
                foreach (AmbientBody h in list)
                {
                    x0 = Mathf.Min(x0, h.position.x); x1 = Mathf.Max(x1, h.position.x);
                    z0 = Mathf.Min(z0, h.position.y); z1 = Mathf.Max(z1, h.position.y);
                    float halves = Mathf.Abs(h.halfLength) + Mathf.Abs(h.radius);
                    maximumStepReach = Mathf.Max(maximumStepReach, (h.cow ? 1f : 0.6f) * 2.5f + halves);
                    maximumClearReach = Mathf.Max(maximumClearReach, 0.05f + halves);
                }
                // Any infinite or NaN position or size makes the sum non-finite and the build is
                // refused.
                if (!float.IsFinite(x0 + x1 + z0 + z1 + maximumStepReach)) return false;
                StepReach = maximumStepReach + 0.01f;        // enough to ask any hen about any body
                ClearReach = maximumClearReach + 0.01f;      // and the dog about any body
                minX = x0; minZ = z0;
                // Cells are 4 m. Columns and rows are capped at 1024, and the clamped lookups fold
                // anything beyond into the edge cells.
                columns = Mathf.Min(1024, (int)((x1 - x0) / Cell) + 1);   // capped: the edge cells take
                rows = Mathf.Min(1024, (int)((z1 - z0) / Cell) + 1);      // whatever lies beyond
                // Storage grows but never shrinks. Only the used prefix is reset below.
                if (head.Length < columns * rows)
                {
                    head = new int[columns * rows];
                }
                Array.Fill(head, -1, 0, columns * rows);
                if (next.Length < list.Count) next = new int[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    // Each cell is a linked list through next, newest first, so a cell yields
                    // indices in descending order until Query sorts them.
                    int cell = CellOf(list[i].position);
                    next[i] = head[cell];
                    head[cell] = i;
                }
                return true;
            }

            int columns, rows;
            float minX, minZ;
            int[] head = Array.Empty<int>(), next = Array.Empty<int>();

            /// <summary>
            /// Positions outside the built bounds clamp to the border cells, so a query never reads
            /// outside the arrays.
            /// </summary>
            int Column(float x) => Mathf.Clamp((int)((x - minX) / Cell), 0, columns - 1);
            int Row(float z) => Mathf.Clamp((int)((z - minZ) / Cell), 0, rows - 1);
            int CellOf(Vector2 p) => Row(p.y) * columns + Column(p.x);

            /// <summary>The bodies whose cell rectangle is within <paramref name="radius"/>, by ascending
            /// index: centre distance <= radius implies cell distance <= ceil(radius / cell), so this is
            /// a superset of what the scan's <='d keep, already in its iteration order.</summary>
            public void Query(Vector2 center, float radius, List<int> into)
            {
                into.Clear();
                // Every body whose cell touches the query square around the centre is returned, a
                // superset of those within the radius, sorted ascending to match a full scan's
                // order.
                int c0 = Column(center.x - radius), c1 = Column(center.x + radius);
                int r0 = Row(center.y - radius), r1 = Row(center.y + radius);
                for (int r = r0; r <= r1; r++)
                    for (int c = c0; c <= c1; c++)
                    {
                        int i = head[r * columns + c];
                        while (i >= 0) { into.Add(i); i = next[i]; }
                    }
                into.Sort();
            }
        }
    }
}
