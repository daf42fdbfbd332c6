/*
 * Keeps the adopted dogs on one site in step with the server's JSON list and draws them every
 * frame. Apply makes a visual for each new id and stores the latest record on every dog. A dog
 * that drops off the list either joins a leaving list or is destroyed at once. Update samples each
 * dog's motion record, lets a chase take over a resting dog, and steers it clear of other bodies
 * and blocked points. It then blends poses and picks what the dog says. Leaving dogs play their
 * goodbye after the others and are destroyed once they have faded.
 */
namespace Torlavex.Live {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Torlavex.UI;
    using Torlavex.World;
    using UnityEngine;

    /// <summary>
    /// The dogs people have adopted on a communal site: one per JSON entry in the server's list, drawn with the breed's
    /// model and moved along its motion record. A dog settles into the pose its activity names, barks when the server
    /// says so, can be drawn into a chase, and a dog that was told to leave barks goodbye and runs off before it fades.
    /// </summary>
    public sealed class AdoptedDogs {
        /// <summary>How long a pose change takes to settle.</summary>
        public const float PoseSeconds = 1f;

        /// <summary>How long sniffing takes to fade in or out.</summary>
        public const float SniffSeconds = 0.6f;

        /// <summary>A bark heard later than this after its time is dropped rather than played.</summary>
        public const double BarkLateMs = 3000;

        /// <summary>How far away a falling tree is still heard.</summary>
        public const float ThudNearMeters = 30f;

        /// <summary>How long the greeting stays.</summary>
        public const double GreetFadeMs = 10_000;

        /// <summary>How fast a dog comes back onto its own place after a chase has carried it somewhere else.</summary>
        public const float RejoinSpeed = 2.4f;

        /// <summary>How long after being told it is dismissed a dog that disappears from the list still leaves with a goodbye.</summary>
        public const float DismissWaitSeconds = 30;

        /// <summary>How many barks a leaving dog gives before it runs off.</summary>
        public const int GoodbyeBarkCount = 2;

        /// <summary>How long it stands after its get-up clip before it is up.</summary>
        public const double GetUpEndSeconds = 0.3;

        /// <summary>
        /// Cache behind VoiceTiming: null until the first read, and null for good once a load has
        /// failed.
        /// </summary>
        static BridgeVoice.Timing voiceTiming;
        /// <summary>
        /// Set after a failed load, so the getter neither retries nor logs again on every frame.
        /// </summary>
        static bool voiceTimingMissing;

        /// <summary>The bark archive's timing, loaded once; null when it could not be loaded.</summary>
        static BridgeVoice.Timing VoiceTiming {
            get {
                // A loaded timing or a recorded failure ends the lookup, so only the first read
                // reaches the load.
                if (voiceTiming != null || voiceTimingMissing) {
                    return voiceTiming;
                }
                try {
                    voiceTiming = BridgeVoice.Timing.Load();
                } catch (Exception error) {
                    // Marked before logging, so the error is written once; callers then get null
                    // and skip barks and mouth movement.
                    voiceTimingMissing = true;
                    Debug.LogError("Adopted dogs: their barks are silent and their mouths stay shut: " + error.Message);
                }
                return voiceTiming;
            }
        }

        /// <summary>Who was told `dismiss`, and when locally, so a dog that then drops off the list leaves with a goodbye.</summary>
        readonly Dictionary<string, float> dismissed = new Dictionary<string, float>();

        /// <summary>
        /// The bark a dog gives: alarm for an alarm, bark otherwise, with the archive's sample picked from when it
        /// barked rather than from the shared random generator, so a reload says the same.
        /// </summary>
        public static DogUtterance Bark(BridgeVoice.Timing timing, string kind, double barkAt, double start, uint seed) {
            // Any kind other than "alarm", including the goodbye's "call" and "thud", uses the
            // ordinary bark samples.
            DogCall type = kind == "alarm" ? DogCall.Alarm : DogCall.Bark;
            // The archive's sample count for this call type, floored at 1 so the pick below always
            // has a range.
            int many = Math.Max(1, timing.counts[(int)type]);

            // The bark time in milliseconds is truncated and split into its low and high 32 bits
            // for the hash, so the same bark time and seed always give the same sample.
            var slot = (long)barkAt;
            double spread = AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(seed, unchecked((uint)slot), (uint)(slot >> 32), 47693));
            // Maps the unit draw onto samples 1..many, and the Min guards a draw of exactly 1.
            // With many = 4 and spread = 0.6, (int)2.4 = 2, so sample 3 is picked.
            int number = 1 + Math.Min(many - 1, (int)(spread * many));
            return new DogUtterance {
                kind = type, number = number, start = start, length = timing.Length(type, number),
                why = "its " + kind + " bark"
            };
        }

        /// <summary>
        /// Drawn dogs by id. A dog is added only after its model and visual were made, so every
        /// entry has a visual.
        /// </summary>
        readonly Dictionary<string, Dog> dogs = new Dictionary<string, Dog>();

        /// <summary>Breeds whose model is missing or failed to draw, so they are reported once rather than every poll.</summary>
        readonly HashSet<string> missing = new HashSet<string>();
        /// <summary>
        /// Scratch collections reused by Apply on every poll: the ids present in this list, and the
        /// ids to remove.
        /// </summary>
        readonly HashSet<string> seen = new HashSet<string>();
        readonly List<string> gone = new List<string>();
        /// <summary>
        /// Dogs taken off the list that are still playing their goodbye. Update steps them, and
        /// Destroy clears them.
        /// </summary>
        readonly List<(string, Dog)> leaving = new List<(string, Dog)>();
        readonly Transform parent;
        readonly SiteData site;
        readonly System.Func<float, float, float> groundY;
        readonly Func<string, ModelLibrary.AnimalModel?> model;
        readonly Material highlightTemplate;
        /// <summary>
        /// Filled once per Update from the shared space and handed to every dog for dodging.
        /// </summary>
        readonly List<AmbientBody> bodies = new List<AmbientBody>();

        /// <summary>Whether a point on the site is blocked for a dog.</summary>
        readonly Func<Vector2, bool> blocked;

        /// <summary>Where the driven dog is at a given time, or null.</summary>
        public Func<double, DogState> Drive;

        /// <summary>The dog that <see cref="Drive"/> moves, or null.</summary>
        public string DrivenId;

        /// <summary>The chases adopted dogs join, when set; otherwise the active site's own.</summary>
        public AdoptedDogChases Chases;

        /// <summary>
        /// One adopted dog on a communal site per list entry. `model` looks up the breed's animal model each time a
        /// new dog appears, so a model that lands after the site still reaches it.
        /// </summary>
        public AdoptedDogs(
            Transform parent, SiteData site, System.Func<float, float, float> groundY, Func<string, ModelLibrary.AnimalModel?> model,
            Material highlightTemplate = null) {
            this.parent = parent;
            this.site = site;
            this.groundY = groundY;
            this.model = model;
            this.highlightTemplate = highlightTemplate;
            // Blocked points come from this site's data and are fixed for the life of this object.
            blocked = point => SiteAnimals.Blocked(site, point);
        }

        /// <summary>
        /// Builds the breed lookup from a model library, mapping the breed to its model through
        /// DogAdoption on every lookup. A null library yields no model, so every breed is then
        /// reported missing and skipped.
        /// </summary>
        public AdoptedDogs(
            Transform parent, SiteData site, System.Func<float, float, float> groundY, ModelLibrary library,
            Material highlightTemplate = null)
          : this(parent, site, groundY,
                breed => library == null ? (ModelLibrary.AnimalModel?)null : library.Animal(DogAdoption.ModelOf(DogAdoption.Load(), breed)),
                highlightTemplate) { }

        /// <summary>
        /// Dogs enumerates the live dictionary lazily, so iterating it while Apply adds or removes
        /// dogs throws, as with any Dictionary.
        /// </summary>
        public int Count => dogs.Count;
        public IEnumerable<(string id, GameObject root, DogState state)> Dogs
            => dogs.Select(pair => (pair.Key, pair.Value.Visual.Root, pair.Value.Drawn));

        /// <summary>The closest dog the ray passes through: its id and the distance along the ray.</summary>
        public (string id, float distance)? Pick(Ray ray, float maxDistance) {
            (string id, float distance)? best = null;
            // Every dog is tested. The bound is maxDistance until a hit is found, then the best
            // distance so far. Because the test is <=, a later dog at exactly the same distance
            // replaces the earlier one.
            foreach (var pair in dogs) {
                float? hit = SiteAnimals.HitDistance(pair.Value.Visual.Root, ray);
                if (hit.HasValue && hit.Value <= (best?.distance ?? maxDistance)) {
                    best = (pair.Key, hit.Value);
                }
            }
            return best;
        }

        /// <summary>The root of this dog's visual, or null.</summary>
        public GameObject RootOf(string id) => id != null && dogs.TryGetValue(id, out Dog dog) ? dog.Visual.Root : null;

        /// <summary>This dog's visual, or null for an id that is not drawn.</summary>
        public DogVisual VisualOf(string id) =>
            id != null && dogs.TryGetValue(id, out Dog dog) ? dog.Visual : null;

        /// <summary>What this dog is barking now, if anything.</summary>
        public DogUtterance? SayingOf(string id) =>
            id != null && dogs.TryGetValue(id, out Dog dog) ? dog.Saying : null;

        /// <summary>Where this dog's body is now, or null.</summary>
        public Vector3? BodyCentre(string id) =>
            id != null && dogs.TryGetValue(id, out Dog dog) && dog.Visual.Root != null ? dog.Visual.BodyCentre : (Vector3?)null;

        /// <summary>Told this dog to leave: if it drops off the list soon after, it leaves with a goodbye.</summary>
        public void ExpectDismiss(string id) {
            // A null id is ignored. The time is unscaled real time in seconds and is checked in
            // Apply against DismissWaitSeconds; calling again for the same id restarts the wait.
            if (id != null) {
                dismissed[id] = Time.realtimeSinceStartup;
            }
        }

        /// <summary>The dogs saying goodbye: id, root, opacity, seconds into the goodbye, and barks given.</summary>
        public IEnumerable<(string, GameObject, float, float, int)> LeavingDogs
            => leaving.Select(pair => (pair.Item1, pair.Item2.Visual.Root, pair.Item2.GoodbyeOpacity, pair.Item2.GoodbyeSeconds, pair.Item2.GoodbyeBarks));

        /// <summary>The name this dog was given, or null.</summary>
        public string NameOf(string id) =>
            id != null && dogs.TryGetValue(id, out Dog dog) ? (string)dog.State?["name"] : null;

        /// <summary>The clock of the last <see cref="Update"/>.</summary>
        public double Now { get; private set; }

        /// <summary>Every client's copy of the list, as the server reports it.</summary>
        public void Apply(JArray list) {
            // A null list leaves seen empty, so every drawn dog counts as gone below.
            seen.Clear();
            if (list != null) {
                foreach (JToken row in list) {
                    if (row is JObject dog) {
                        string id = (string)dog["id"];
                        if (id != null) {
                            // Only a new id builds a visual; an id already drawn just takes the
                            // new record further down.
                            if (!dogs.TryGetValue(id, out Dog creature)) {
                                string breed = (string)dog["breed"] ?? "";
                                // A breed already marked missing is skipped silently, so its error
                                // is logged once and the lookup is not repeated on every poll.
                                if (missing.Contains(breed)) { continue; }
                                // Looked up at the moment the dog first appears, so a model that
                                // becomes available later still reaches a breed not yet marked
                                // missing.
                                ModelLibrary.AnimalModel? model = this.model(breed);
                                if (!model.HasValue) {
                                    missing.Add(breed);
                                    Debug.LogError("Adopted dogs: the model library has no model for the breed '" + breed
                                        + "', so " + id + " and any other " + breed + " are not drawn. Run unity/tools/gb.sh "
                                        + "setup with its model present (git lfs pull): the breed's \"model\" in "
                                        + "dog-breeds.json (Bridge's bridge-dog), else Art/Dog/Breeds/" + breed + "/dog-"
                                        + breed + ".glb.");
                                    continue;
                                }
                                DogVisual visual;
                                try {
                                    visual = new DogVisual(model.Value, parent, groundY, "Dog " + id);
                                } catch (Exception error) {
                                    // A visual that throws also marks the breed missing, so later
                                    // dogs of that breed are not attempted again.
                                    missing.Add(breed);
                                    Debug.LogError("Adopted dogs: the " + breed + " model could not be drawn, so its dogs are not shown: " + error.Message);
                                    continue;
                                }
                                // A beam is made only when a template was given; otherwise the dog
                                // carries a null beam and PlaceBeam does nothing.
                                GameObject beam = highlightTemplate != null
                                    ? AnimalHighlight.Create(parent, highlightTemplate, AnimalHighlight.Bridge, "Dog highlight")
                                    : null;
                                // The seed is a hash of the id, so this dog's random choices
                                // (starting heading, bark samples, rest actions) are the same on
                                // every client.
                                dogs[id] = creature = new Dog(visual, beam, GoatMotion.IdHash(id));
                            }
                            seen.Add(id);
                            // The record replaces the previous one whole on every poll; Dog.Update
                            // reads everything from it.
                            creature.State = dog;
                        }
                    }
                }
            }
            // Ids are gathered first and removed in a second loop, because removing from a
            // dictionary while enumerating its keys throws.
            gone.Clear();
            foreach (string id in dogs.Keys) {
                if (!seen.Contains(id)) { gone.Add(id); }
            }
            foreach (string id in gone) {
                Dog creature = dogs[id];
                dogs.Remove(id);
                // A dog dismissed a moment ago says goodbye before it goes; one never drawn just goes.
                if (dismissed.TryGetValue(id, out float told)
                    && Time.realtimeSinceStartup - told < DismissWaitSeconds && creature.CanLeave) {
                    // The dismiss entry is used up here. The dog keeps its visual and its last
                    // drawn state, and Goodbye starts from that state.
                    dismissed.Remove(id);
                    leaving.Add((id, creature));
                } else {
                    creature.Destroy();
                }
            }
        }

        /// <summary>
        /// Per-frame step. now is in milliseconds (it is divided by 1000 wherever seconds are
        /// needed), deltaTime is in seconds, and eye is the viewer's Unity position when known.
        /// </summary>
        public void Update(double now, float deltaTime, Vector3? eye, float daylight) {
            Now = now;
            Ambience ambience = Ambience.Current;
            SiteAnimals pack = SiteAnimals.Active;
            // The pack's chases count only when the active pack is on this same site and DayLaid
            // holds. The Chases field, when set, overrides them for steering, but choosing the
            // scene dog below still needs the pack's chases.
            AdoptedDogChases chases = pack != null && pack.Site == site && pack.DayLaid ? pack.AdoptedChases : null;
            AdoptedDogChases hard = Chases ?? chases;
            // The dog handed to the pack as its scene dog. Any chasing dog scores -1 and wins;
            // otherwise the dog nearest the flock centre wins, by squared distance.
            Dog hardest = null;
            float hardestDistance = float.MaxValue;
            // Bodies are collected once, before any dog moves this frame, and every dog shares
            // that list.
            AmbientSpace.Collect(bodies, false);
            foreach (var pair in dogs) {
                Dog creature = pair.Value;
                // Only the dog whose id matches DrivenId gets Drive; the rest follow their
                // records. False means the dog is not drawn this frame.
                bool filmed = creature.Update(now, deltaTime, site, groundY, eye, daylight,
                    pair.Key == DrivenId ? Drive : null, hard, bodies, blocked);
                // A drawn, active dog reports its body to the space; any other dog is forgotten,
                // so the others stop avoiding it.
                if (filmed && creature.Visual.Root.activeInHierarchy) {
                    creature.Report();
                } else {
                    AmbientSpace.Forget(creature);
                }
                if (filmed && chases != null) {
                    // Example: a dog 3 m from the flock centre scores 9 and loses to any chasing
                    // dog at -1. On equal scores the first dog stays, because the test is strict.
                    float d = creature.Chasing ? -1 : (creature.Drawn.position - pack.Config.flockCenter).sqrMagnitude;
                    if (d < hardestDistance) { hardest = creature; hardestDistance = d; }
                }
                // Panting and bark audio follow only drawn, active dogs, and the bark clock is
                // passed in seconds.
                if (filmed && ambience != null && creature.Visual.Root.activeInHierarchy) {
                    ambience.PantFrame(pair.Key, creature.Visual.HeadPosition, creature.Visual.Panting, creature.Visual.PantPitch);
                    ambience.BarkFrame(pair.Key, creature.Visual.HeadPosition, creature.Saying, now / 1000, creature.Visual.PantPitch);
                }
            }
            // Written every frame while the pack's chases apply, so a frame with no drawn dog
            // resets the scene dog to null.
            if (chases != null) {
                pack.AdoptedSceneDog = hardest?.Drawn;
                pack.AdoptedSceneKey = hardest;
            }
            // The dogs saying goodbye, after the rest: each is destroyed once it has faded out.
            for (int i = leaving.Count - 1; i >= 0; i--) {
                var (id, creature) = leaving[i];
                // False means the dog has faded completely or its root is gone; the dog is then
                // destroyed and removed from the list.
                if (!creature.Goodbye(now, deltaTime, eye, daylight)) {
                    creature.Destroy();
                    leaving.RemoveAt(i);
                } else {
                    ambience?.BarkFrame(id, creature.Visual.HeadPosition, creature.Saying, now / 1000, creature.Visual.PantPitch);
                }
            }
        }

        /// <summary>
        /// Destroys drawn and leaving dogs alike. It then clears the pack's scene dog when the
        /// active pack is on this site, so no destroyed dog is still pointed at.
        /// </summary>
        public void Destroy() {
            foreach (Dog creature in dogs.Values) { creature.Destroy(); }
            dogs.Clear();
            foreach (var (_, creature) in leaving) { creature.Destroy(); }
            leaving.Clear();
            var pack = SiteAnimals.Active;
            if ((object)pack != null && pack.Site == site) {
                pack.AdoptedSceneDog = null;
                pack.AdoptedSceneKey = null;
            }
        }

        /// <summary>Each dog's reaction to something falling near it: a close one looks at it, and any in earshot may bark.</summary>
        public int Startle(double now, Vector2 strike, string fall, uint seed) {
            // Returns how many dogs started a look. Every dog is also offered the crash bark,
            // whatever the look did, and each checks its own distance.
            int count = 0;
            foreach (var pair in dogs) {
                Dog creature = pair.Value;
                // The key combines the dog's id and the fall, so each dog draws its own delay,
                // look length and bark sample for the same fall.
                string key = AnimalStartle.Key(pair.Key, fall);
                if (creature.Startle(now, strike, key, seed)) {
                    count++;
                }
                creature.HearCrash(now, strike, key, seed);
            }
            return count;
        }

        /// <summary>The bark a dog gives when it hears a tree come down.</summary>
        public static DogUtterance CrashBark(BridgeVoice.Timing timing, double start, uint seed, string key) {
            // Picks the sample the same way Bark does, but the draw comes from the fall key with
            // index 2, while the look length uses index 1 of the same key.
            int many = Math.Max(1, timing.counts[(int)DogCall.Bark]);
            int number = 1 + Math.Min(many - 1,
                (int)(AnimalStartle.Unit(seed, key, 2) * many));
            return new DogUtterance {
                kind = DogCall.Bark, number = number, start = start, length = timing.Length(DogCall.Bark, number),
                why = CrashWhy
            };
        }

        /// <summary>Why a dog barks when it hears a tree fall.</summary>
        public const string CrashWhy = "it hears a tree hit the ground";

        /// <summary>The pose an <c>activity</c> rests a dog in: sit sits, lie and sleep lie down, bow bows, anything else stands.</summary>
        public static DogPose RestPose(string activity) {
            switch (activity) {
                case "sit": return DogPose.Sit;
                case "lie":
                case "sleep": return DogPose.Lie;
                case "bow": return DogPose.Bow;
                default: return DogPose.Stand;
            }
        }

        /// <summary>How much of a greeting is left in this dog's record, fading out over its last <see cref="GreetFadeMs"/>.</summary>
        public static float Greeting(JObject dog, double now) {
            // Example: an until 4000 ms ahead gives 0.4, and one 25000 ms ahead gives 1 because of
            // the cap. A missing arrival or until, or an until already passed, gives 0.
            var arrival = dog?["arrival"] as JObject;
            double? until = (double?)arrival?["until"];
            if (!until.HasValue || now >= until.Value) { return 0; }
            return (float)Math.Min(1, (until.Value - now) / GreetFadeMs);
        }

        /// <summary>
        /// The point needs exactly two numbers, x then z; anything else gives null, and the dog
        /// then has no greeting look.
        /// </summary>
        public static Vector2? GreetPoint(JObject dog) =>
            dog?["arrival"]?["point"] is JArray p && p.Count == 2 ? new Vector2((float)p[0], (float)p[1]) : (Vector2?)null;

        /// <summary>
        /// The action a lying or sleeping dog wakes with, if any: none for a rest seen for a minute or less, else one
        /// picked from the wake time, so every client picks the same. `seenMs` is when this rest was first seen locally,
        /// `untilMs` the server's wake.
        /// </summary>
        public static DogAction GetUpAction(uint seed, string activity, double seenMs, double untilMs) {
            // Only lie and sleep can end in a get-up. A rest with no end (infinite, or MaxValue as
            // Dog.Update uses when activityUntil is absent) never gets one.
            if (activity != "lie" && activity != "sleep" || double.IsInfinity(untilMs) || untilMs == double.MaxValue) {
                return DogAction.None;
            }
            // A rest first seen too close to its end gets none. Seen at 0 with a wake at 62000
            // gives 62 - 1 = 61, which is over 60, so an action is picked; a wake at 61000 gives
            // 60, so none is.
            if ((untilMs - seenMs) / 1000 - 1 <= 60) { return DogAction.None; }
            // The wake time seeds the pick, not the local seen time, so clients that first saw the
            // rest at different moments still agree.
            long slot = (long)untilMs;
            return DogSchedule.GetUpAction(AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(
                seed, unchecked((uint)slot), (uint)(slot >> 32), 28283)));
        }

        /// <summary>When a waking dog stops resting: a second before its wake, and earlier by the get-up action's length when it has one.</summary>
        public static double StandAt(DogAction getUp, double untilMs) =>
            untilMs - (1 + (getUp == DogAction.None ? 0 : 0.2 + DogSchedule.ActionLength(getUp) + GetUpEndSeconds)) * 1000;

        /// <summary>The action offered to a resting dog in the cycle this second belongs to, and when it starts: kept 1.5s clear of each end of the cycle.</summary>
        public static (DogAction, double) RestAction(uint seed, string activity, double seconds) {
            // Only sit and lie rest here; sleep, stand and any other value get no offered action.
            DogPose rested;
            switch (activity) {
                case "sit": rested = DogPose.Sit; break;
                case "lie": rested = DogPose.Lie; break;
                default: rested = DogPose.Stand; break;
            }
            if (rested == DogPose.Stand) { return (DogAction.None, 0); }

            // The cycle length in seconds is the pose's median bout. Time is split into cycles,
            // and each cycle gets one draw for an action.
            double cycle = DogSchedule.BoutMedian(rested);
            var slot = (long)Math.Floor(seconds / cycle);
            double U(uint salt) => AmbientAnimalsConfig.Unit(
                AmbientAnimalsConfig.Hash(seed, unchecked((uint)slot), (uint)(slot >> 32), salt));
            // A sitting dog falls asleep on a draw under 0.18. Failing that, a dog in either rest
            // pose gets up and sits on a second draw under 0.12.
            DogAction action = rested == DogPose.Sit && U(1473) < 0.18 ? DogAction.FallAsleep
                : U(1954) < 0.12 ? DogAction.GetUpAndSit : DogAction.None;
            if (action == DogAction.None) { return (DogAction.None, 0); }
            // The start is at least 1.5 s into the cycle, and the action ends at least 1.5 s
            // before the cycle closes. Example: with a 20 s cycle, a 2 s action and slot 3, the
            // start falls in [61.5, 76.5), so the action ends by 78.5, before the next cycle at
            // 80.
            double at = slot * cycle + 1.5 + U(167) * (cycle - 3 - DogSchedule.ActionLength(action));
            return (action, at);
        }

        /// <summary>A driven dog's position, heading, and ground speed.</summary>
        static (double, double, double, double, double) Driven(DogState state) =>
            (state.position.x, state.position.y, state.forward.x, state.forward.y, state.velocity.magnitude);

        /// <summary>
        /// A dog's position, heading, and the ground speed it moves at, by the same model goat motion uses: the record
        /// interpolated along its points. Null where the record gives no position.
        /// </summary>
        public static (double x, double z, double hx, double hz, double speed)? Sample(
            JObject dog, double now, IReadOnlyDictionary<string, SiteData.Cell> cells) {
            // The goat motion model gives the position now. Its heading vector need not be unit
            // length, and its length is used below as the distance of the current leg.
            GoatMotion.Sample go = GoatMotion.SampleAt(dog, now);
            (double, double, double, double)? position = GoatMotion.Position(dog, go, cells, false);
            if (!position.HasValue) { return null; }
            var (x, z, hx, hz) = position.Value;
            double length = Math.Sqrt(hx * hx + hz * hz);
            // A near-zero heading, or a record without arrival times, counts as standing: heading
            // and speed are zero, and callers read zero speed as not moving.
            if (length < 1e-6 || !((dog["motion"] as JObject)?["arrivalTimes"] is JArray times) || times.Count == 0) {
                return (x, z, 0, 0, 0);
            }
            JArray distances = (dog["motion"] as JObject)?["distances"] as JArray;
            double speed;
            if (distances != null && distances.Count > 0 && (dog["motion"] as JObject)?["points"] is JArray) {
                // The whole walk's distance over its whole duration.
                double seconds = ((double)times[times.Count - 1] - (double)dog["motion"]["departedAt"]) / 1000;
                // Example: a final distance of 24 m reached 8000 ms after departure gives 3 m/s. A
                // zero or negative duration gives 0.
                speed = seconds > 0 ? (double)distances[distances.Count - 1] / seconds : 0;
            } else {
                // The current leg between two arrival times.
                int phase = Math.Min(go.Hop, times.Count - 1);
                double leg = phase > 0 ? (double)times[phase - 1] : (double)dog["motion"]["departedAt"];
                double seconds = ((double)times[phase] - leg) / 1000;
                speed = seconds > 0 ? length / seconds : 0;
            }
            // The heading is normalised only here, after its length has served as the leg
            // distance.
            return (x, z, hx / length, hz / length, speed);
        }

        /// <summary>
        /// How the tail goes for a dog's action and activity: tucked for one retreating or sheltering, half tucked for
        /// one looking, otherwise wagging with a greeting and swaying or thumping by its resting pose.
        /// </summary>
        public static (float wag, float tuck, float sway, float thump) TailMood(string action, string activity, bool looking, float greeting) {
            if (action == "retreat" || action == "shelter") { return (0, 1, 0, 0); }
            if (action == "look" || looking) { return (0, 0.45f, 0, 0); }
            float wag = Mathf.Clamp01(Mathf.Max(action == "greet" ? 1 : 0, greeting));
            switch (activity) {
                case "sleep": return (wag, 0, 0, 0);
                case "lie":   return (wag, 0, 0.5f, 0);
                case "sit":   return (wag, 0, 0, 1);
                // A standing dog sways fully only while it is not wagging. Tuck is always 0 in
                // these cases, and the wag passes through unchanged.
                default:      return (wag, 0, wag > 0 ? 0 : 1, 0);
            }
        }

        /// <summary>
        /// One drawn dog: its visual and optional beam, the latest server record, the state drawn
        /// last frame, and the local timers for looks, barks, chases, pose blends and the goodbye,
        /// all kept between frames.
        /// </summary>
        sealed class Dog {
            public readonly DogVisual Visual;
            public readonly GameObject Beam;
            public JObject State;
            public DogState Drawn;
            /// <summary>
            /// Applied to the record's sampled position every frame. Its Offset must be under 0.05
            /// before a chase may treat the dog as resting.
            /// </summary>
            GoatMotion.Correction correction;
            /// <summary>
            /// A turn rate in radians per second, used both to turn toward a look and to turn away
            /// during a goodbye.
            /// </summary>
            const float LookTurn = 6;

            /// <summary>Per-dog stable seed, from its id.</summary>
            readonly uint seed;

            /// <summary>Where it is looking, and from and until when.</summary>
            Vector2 lookAt;
            /// <summary>
            /// MaxValue and MinValue mean no look, since now can never be at or past lookFrom and
            /// also before lookUntil.
            /// </summary>
            double lookFrom = double.MaxValue;
            double lookUntil = double.MinValue;
            /// <summary>
            /// NaN, so the first server bark time never equals it.
            /// </summary>
            double barkAt = double.NaN;
            float sniff;
            public DogUtterance? Saying;
            DogUtterance? crashBark;
            /// <summary>
            /// Two pose slots: the pose being blended in, and the previous pose held while that
            /// happens (see Settle).
            /// </summary>
            DogPose pose, pose2;
            float weight, weight2;
            /// <summary>
            /// Kept between frames, so a dog that stops keeps facing its last heading.
            /// </summary>
            Vector2 forward;
            public Dog(DogVisual visual, GameObject beam, uint seed) {
                Visual = visual;
                Beam = beam;
                this.seed = seed;
                // seed % 628 divided by 100 gives an angle from 0 to 6.27 rad, about a full turn,
                // so a dog that has never moved still faces a fixed direction of its own.
                float phase = (seed % 628) / 100f;
                forward = new Vector2(Mathf.Sin(phase), Mathf.Cos(phase));
            }

            /// <summary>Whether this dog is in a chase.</summary>
            public bool Chasing => episode?.chase != null;

            /// <summary>Whether this dog is drawn and so can say goodbye.</summary>
            public bool CanLeave => State != null && Visual.Root != null && Visual.Root.activeInHierarchy;

            public float GoodbyeSeconds => Mathf.Max(0, goodbye);

            public int GoodbyeBarks => goodbyeBarks;

            /// <summary>How visible a leaving dog still is: whole until it starts fading, then down to nothing.</summary>
            public float GoodbyeOpacity =>
                goodbye < goodbyeFade ? 1 : Mathf.Clamp01(1 - (goodbye - goodbyeFade) / GoodbyeFadeSeconds);

            /// <summary>
            /// restSeen is when the current activityUntil was first seen, and restUntil starts as
            /// NaN so the first frame counts as a change. chaseChecked starts as NaN, so the first
            /// frame only records a time and chases are considered from the second frame on.
            /// </summary>
            double restSeen, chaseChecked = double.NaN, restUntil = double.NaN;
            Vector2 offset; // left over from a chase, walked off at RejoinSpeed
            AdoptedDogChases.Episode episode, lastChase;

            const float SilentBarkSeconds = 0.45f;

            /// <summary>
            /// Smoothed steering offsets away from other bodies; they ease toward new targets
            /// rather than jumping.
            /// </summary>
            Vector2 dodge, spread;

            const float DodgeSeconds = 0.45f, SpreadSeconds = 0.3f;

            /// <summary>
            /// Negative infinity, so the first fall a dog hears always passes the one-minute quiet
            /// check.
            /// </summary>
            double crashBarkAt = double.NegativeInfinity;

            /// <summary>
            /// Below zero, the goodbye has not started; after that, it counts the seconds since the
            /// goodbye's first frame.
            /// </summary>
            float goodbye = -1;
            float goodbyeNextBark;
            /// <summary>
            /// MaxValue until the last bark sets them, so the dog neither runs nor fades before
            /// then.
            /// </summary>
            float goodbyeRun = float.MaxValue;
            float goodbyeFade = float.MaxValue;
            Vector2 goodbyeWay;
            Vector2? goodbyeLook;
            int goodbyeBarks;
            bool goodbyeFading;

            public const float GoodbyeFirstBark = 0.25f;
            public const float GoodbyeBarkGap = 0.2f;
            public const float GoodbyeRunSeconds = 2.5f;
            public const float GoodbyeFadeSeconds = 1f;
            public const float GoodbyeRunSpeed = 4.5f;

            /// <summary>
            /// Shared empty list used when there are no chases, so the call loop needs no null
            /// check.
            /// </summary>
            static readonly List<DogUtterance> NoCalls = new List<DogUtterance>();

            /// <summary>
            /// A frame of a leaving dog's goodbye: it faces the viewer and barks, then turns away and runs off, fading out.
            /// False once it has faded completely.
            /// </summary>
            public bool Goodbye(double now, float deltaTime, Vector3? eye, float daylight) {
                // A destroyed root ends the goodbye at once.
                if (Visual.Root == null) { return false; }
                HideBeam();
                // Frame time is clamped to 0.1 s, so a stall does not jump the timeline.
                float deltaSeconds = Mathf.Clamp(deltaTime, 0, 0.1f);
                double seconds = now / 1000;
                Vector2 position = Drawn.position;
                // First frame: clears the chase and speech and defaults the run direction to the
                // current heading. When the viewer is known and more than 0.1 m away, the dog
                // faces the viewer while barking and later runs straight away from them.
                if (goodbye < 0) {
                    goodbye = 0;
                    goodbyeNextBark = GoodbyeFirstBark;
                    episode = null;
                    lastChase = null;
                    Saying = null;
                    goodbyeWay = forward;
                    if (eye.HasValue) {
                        (float ex, float ez) = SiteFrame.FromUnity(eye.Value);
                        var viewer = new Vector2(ex, ez);
                        Vector2 away = position - viewer;
                        if (away.sqrMagnitude > 0.01f) {
                            goodbyeWay = away.normalized;
                            goodbyeLook = viewer;
                        }
                    }
                } else {
                    goodbye += deltaSeconds;
                }
                // Barks are spaced by their own length plus GoodbyeBarkGap; without voice timing
                // they are silent but spaced by SilentBarkSeconds. Example with 0.5 s barks: barks
                // at 0.25 s and 0.95 s, a run from 1.65 s, fading from 3.15 s, gone at 4.15 s.
                if (goodbyeBarks < GoodbyeBarkCount && goodbye >= goodbyeNextBark) {
                    goodbyeBarks++;
                    BridgeVoice.Timing timing = AdoptedDogs.VoiceTiming;
                    Saying = timing == null ? (DogUtterance?)null : AdoptedDogs.Bark(timing, "call", now, seconds, seed);
                    float length = Saying.HasValue ? Saying.Value.length : SilentBarkSeconds;
                    goodbyeNextBark = goodbye + length + GoodbyeBarkGap;
                    // The last bark fixes when the run begins and when the fade begins. The fade
                    // starts GoodbyeRunSeconds minus GoodbyeFadeSeconds into the run, so the fade
                    // ends as the run time ends.
                    if (goodbyeBarks == GoodbyeBarkCount) {
                        goodbyeRun = goodbyeNextBark;
                        goodbyeFade = goodbyeRun + Mathf.Max(0, GoodbyeRunSeconds - GoodbyeFadeSeconds);
                    }
                }
                // A finished bark is cleared, so the mouth closes.
                if (Saying.HasValue && seconds >= Saying.Value.start + Saying.Value.length) { Saying = null; }
                Visual.Mouth = Saying.HasValue ? BridgeVoice.Mouth(AdoptedDogs.VoiceTiming, Saying, seconds) : 0;
                Visual.SinceOpen = Saying.HasValue ? BridgeVoice.SinceOpen(AdoptedDogs.VoiceTiming, Saying, seconds) : -1;
                // Any sitting or lying blend eases back to standing at the normal pose rate.
                Settle(DogPose.Stand, deltaSeconds / PoseSeconds);

                bool running = goodbye >= goodbyeRun;
                // Speed ramps linearly from 0 to GoodbyeRunSpeed over the first 0.4 s of the run.
                float speed = running ? GoodbyeRunSpeed * Mathf.Clamp01((goodbye - goodbyeRun) / 0.4f) : 0;
                if (running) {
                    // A zero heading snaps straight to the run direction. Otherwise the dog turns
                    // toward it at LookTurn, capped per frame and converted to degrees for
                    // MoveTowardsAngle.
                    if (forward.sqrMagnitude < 1e-6f) {
                        forward = goodbyeWay;
                    } else {
                        float angle = Mathf.MoveTowardsAngle(
                            Mathf.Atan2(forward.y, forward.x) * Mathf.Rad2Deg,
                            Mathf.Atan2(goodbyeWay.y, goodbyeWay.x) * Mathf.Rad2Deg,
                            LookTurn * deltaSeconds * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                        forward = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    }
                }
                // Moves on from the last drawn position; a leaving dog is not steered around
                // bodies or blocked points.
                position += forward * speed * deltaSeconds;
                Drawn = new DogState {
                    position = position, forward = forward, velocity = forward * speed,
                    pose = pose, poseWeight = weight, pose2 = pose2, pose2Weight = weight2,
                    look = running ? null : goodbyeLook,
                    alert = 1, wag = running ? 0 : 0.5f, tailUp = 0.5f, pant = running ? 0.6f : 0,
                    chasing = running, activity = "stand",
                };
                Visual.Update(Drawn, deltaTime, eye, daylight);
                // FadeOut is called once; after that, the coverage follows GoodbyeOpacity every
                // frame.
                if (goodbye >= goodbyeFade && !goodbyeFading) {
                    goodbyeFading = true;
                    Visual.FadeOut();
                }
                float opacity = GoodbyeOpacity;
                if (goodbyeFading) {
                    Visual.SetCoverage(opacity);
                }
                return opacity > 0;
            }

            /// <summary>A standing dog within 15m of a fall looks at it, after its startle delay, for a few seconds.</summary>
            public bool Startle(double now, Vector2 strike, string key, uint seed) {
                // Only a dog with a record and a root whose last drawn velocity was exactly zero
                // can be startled.
                if (State == null || Visual.Root == null || Drawn.velocity != Vector2.zero) {
                    return false;
                }
                if (Vector2.Distance(Drawn.position, strike) > 15) {
                    return false;
                }
                // The look starts after this dog's delay for the fall and lasts 2.5 to 4.5 s; both
                // come from the same per-dog, per-fall key.
                lookFrom = now + AnimalStartle.Delay(seed, key) * 1000;
                lookUntil = lookFrom + (2.5 + 2 * AnimalStartle.Unit(seed, key, 1)) * 1000;
                lookAt = strike;
                return true;
            }

            /// <summary>
            /// A dog within <see cref="ThudNearMeters"/> of a fall queues a bark for when the sound reaches it, at most
            /// once a minute and not within a minute of a thud or alarm bark the server already gave it.
            /// </summary>
            public bool HearCrash(double now, Vector2 strike, string key, uint seed) {
                if (State == null || Visual.Root == null) {
                    return false;
                }
                // Measured from the last drawn position, so it uses where the dog is shown, chase
                // and rejoin offsets included.
                float distance = Vector2.Distance(Drawn.position, strike);
                if (distance > ThudNearMeters) {
                    return false;
                }
                double quietMs = 60000;
                // Abs applies the minute on both sides of the last crash bark, so a clock that
                // goes backwards cannot trigger a second bark inside it.
                if (Math.Abs(now - crashBarkAt) < quietMs) {
                    return false;
                }
                if (State["bark"] is JObject bark) {
                    string kind = (string)bark["kind"];
                    // A server thud or alarm bark within a minute either side of now suppresses
                    // the local bark.
                    if ((kind == "thud" || kind == "alarm") && (double?)bark["at"] is double at && Math.Abs(now - at) < quietMs) {
                        return false;
                    }
                }
                BridgeVoice.Timing timing = AdoptedDogs.VoiceTiming;
                if (timing == null) {
                    return false;
                }
                // Recorded only once a bark is actually queued, so a missing voice archive does
                // not use up the minute.
                crashBarkAt = now;
                // The start is delayed by distance/343 plus 0.7 s; a dog 30 m away waits about
                // 0.09 + 0.7 s. Dog.Update starts the bark then, if the dog is quiet.
                crashBark = AdoptedDogs.CrashBark(timing, now / 1000 + distance / 343 + 0.7, seed, key);
                return true;
            }

            /// <summary>Tells the shared space where this dog's body is, so others keep clear of it.</summary>
            public void Report() {
                // The body is a capsule scaled by the visual's size. A zero heading falls back to
                // +y, so the direction is always defined.
                float size = Visual.Size;
                AmbientSpace.Report(this, new AmbientBody {
                    position = Drawn.position,
                    forward = Drawn.forward.sqrMagnitude > 1e-6f ? Drawn.forward.normalized : Vector2.up,
                    halfLength = 0.24f * size, radius = 0.17f * size, dog = true
                });
            }

            public bool Update(
                double now, float deltaTime, SiteData site, System.Func<float, float, float> groundY, Vector3? eye, float daylight,
                Func<double, DogState> drive = null, AdoptedDogChases chases = null,
                IReadOnlyList<AmbientBody> bodies = null, Func<Vector2, bool> blocked = null) {
                // Without a record or root the dog is not drawn, and its beam is hidden so it is
                // not left standing alone.
                if (State == null || Visual.Root == null) { HideBeam(); return false; }
                float deltaSeconds = Mathf.Clamp(deltaTime, 0, 0.1f);
                (double x, double z, double hx, double hz, double speed)? sample = drive != null
                    ? Driven(drive(now)) : AdoptedDogs.Sample(State, now, site.CellsByIndex);
                // A record with no position hides the dog for this frame, but leaves its state
                // untouched.
                if (!sample.HasValue) { HideBeam(); return false; }
                var (sampleX, sampleZ, hx, hz, speed) = sample.Value;
                (double x, double z) = drive != null ? (sampleX, sampleZ)
                    : correction.Apply(sampleX, sampleZ, deltaSeconds);

                // Speed above zero is the only test for moving; a driven dog's speed is its
                // velocity's magnitude.
                bool moving = speed > 0;
                if (moving) { forward = new Vector2((float)hx, (float)hz); }

                double seconds = now / 1000;
                string activity = (string)State["activity"];
                // A missing activityUntil reads as MaxValue: there is no get-up, and StandAt is so
                // far off that the rest pose holds.
                double until = (double?)State["activityUntil"] ?? double.MaxValue;
                // A new wake time restarts the seen clock, so GetUpAction judges each rest from
                // when it was first seen here.
                if (until != restUntil) { restUntil = until; restSeen = now; }
                DogAction getUp = moving ? DogAction.None : GetUpAction(seed, activity, restSeen, until);

                // Example: a wake at 100000 ms with no get-up gives 99000. With a 2 s get-up it
                // gives 100000 - (1 + 0.2 + 2 + 0.3) × 1000 = 96500.
                double standAt = StandAt(getUp, until);

                // Toward something it was startled by.
                bool looking = !moving && now >= lookFrom && now < lookUntil;
                // Moving cancels a pending look, and an expired look is reset to the no-look
                // values.
                if (moving || now >= lookUntil) { lookFrom = double.MaxValue; lookUntil = double.MinValue; }

                var place = new Vector2((float)x, (float)z);
                var state = new DogState { forward = forward };
                // The driven dog is never scripted. Away gets the corrected place and also the raw
                // sample, which it passes to the chase check.
                bool scripted = drive == null && chases != null
                    && Away(chases, seconds, place, new Vector2((float)sampleX, (float)sampleZ), moving, until, standAt, looking, activity, site, ref state);
                if (scripted) {
                    // The chase sets position and movement completely; its heading is used only
                    // when it is long enough to normalise.
                    x = state.position.x;
                    z = state.position.y;
                    moving = state.velocity.sqrMagnitude > 1e-6f;
                    if (state.forward.sqrMagnitude > 0.01f) { forward = state.forward.normalized; }
                } else {
                    // Rejoining its own place after a chase, walking off what is left of the offset.
                    state.velocity = moving ? forward * (float)speed : Vector2.zero;
                    // Example: a 1.2 m offset is walked off in 0.5 s at 2.4 m/s. Meanwhile the dog
                    // counts as moving, so it stands, and its velocity points back toward its own
                    // place.
                    if (offset != Vector2.zero) {
                        offset = Vector2.MoveTowards(offset, Vector2.zero, RejoinSpeed * deltaSeconds);
                        if (offset != Vector2.zero) {
                            (x, z) = (x + offset.x, z + offset.y);
                            state.velocity -= offset.normalized * RejoinSpeed;
                            moving = true;
                            forward = state.velocity.sqrMagnitude > 1e-4f ? state.velocity.normalized : forward;
                        }
                    }
                }

                // Dodging and spreading away from the other animals, and never into a blocked point.
                if (drive == null && bodies != null && bodies.Count > 0) {
                    var point = new Vector2((float)x, (float)z);
                    float size = Visual.Size;
                    // Each offset eases toward its target by 1 - exp(-dt/τ) per frame. At 60 fps
                    // that is about 3.6% for dodge (0.45 s) and about 5.4% for spread (0.3 s).
                    dodge = Vector2.Lerp(dodge, AmbientScene.DodgeOf(point, forward, size, bodies, false), 1 - Mathf.Exp(-deltaSeconds / DodgeSeconds));
                    spread = Vector2.Lerp(spread, AmbientScene.ClearOf(point + dodge, forward, size, bodies, this, true), 1 - Mathf.Exp(-deltaSeconds / SpreadSeconds));
                    Vector2 shift = dodge + spread;
                    // A last, unsmoothed clearance is taken from the shifted point, and the
                    // blocked test then limits the whole shift before it is applied.
                    shift += AmbientScene.ClearOf(point + shift, forward, size, bodies, this, false);
                    if (blocked != null) { shift = AmbientScene.Clear(point, shift, blocked); }
                    (x, z) = (x + shift.x, z + shift.y);
                } else {
                    spread = dodge = Vector2.zero;
                }

                // Turning toward what it is looking at, unless a chase is steering it.
                Vector2 toward = lookAt - new Vector2((float)x, (float)z);
                // Skipped when the target is within 0.1 m, where its direction is not reliable.
                if (looking && !scripted && toward.sqrMagnitude > 0.01f) {
                    forward = Vector3.RotateTowards(forward, toward.normalized, LookTurn * deltaSeconds, 0).normalized;
                }

                // The pose its activity names, once it is still and not yet due to stand.
                DogPose wanted = moving || looking || scripted || now >= standAt
                    ? DogPose.Stand : AdoptedDogs.RestPose(activity);
                // Runs every frame, so the blend keeps easing toward the wanted pose over
                // PoseSeconds.
                Settle(wanted, deltaSeconds / PoseSeconds);

                // Sniffing fades out starting one second before the activity ends.
                bool sniffy = !moving && !looking && !scripted && activity == "sniff" && now < until - 1000;
                sniff = Mathf.MoveTowards(sniff, sniffy ? 1 : 0, deltaSeconds / AdoptedDogs.SniffSeconds);

                // The server's bark, once per bark time; one that arrives too late is dropped.
                if (State["bark"] is JObject bark && (double?)bark["at"] is double at && at != barkAt && now >= at) {
                    // Recorded even when too late to play, so a stale bark is never tried again; a
                    // bark with a future time waits until now reaches it.
                    barkAt = at;
                    if (now - at <= BarkLateMs) {
                        BridgeVoice.Timing timing = AdoptedDogs.VoiceTiming;
                        if (timing != null) {
                            // The mouth starts now rather than at the bark time, so a bark up to 3
                            // s late still plays whole.
                            Saying = AdoptedDogs.Bark(timing, (string)bark["kind"], at, now / 1000, seed);
                        }
                    }
                }
                // A finished utterance is cleared before the queued crash bark and the chase calls
                // are considered.
                if (Saying.HasValue && seconds >= Saying.Value.start + Saying.Value.length) { Saying = null; }
                // A queued crash bark starts when it is due and the dog is quiet, or is dropped a second late.
                if (crashBark.HasValue && seconds >= crashBark.Value.start) {
                    // A bark more than a second past due is dropped. A dog still saying something
                    // waits, and the queued bark then starts at the moment it is free.
                    if (seconds - crashBark.Value.start > 1) {
                        crashBark = null;
                    } else if (!Saying.HasValue) {
                        DogUtterance queued = crashBark.Value;
                        queued.start = seconds;
                        Saying = queued;
                        crashBark = null;
                    }
                }
                // Otherwise the calls of its last chase, where one is under way.
                if (!Saying.HasValue && lastChase != null) {
                    BridgeVoice.Timing timing = AdoptedDogs.VoiceTiming;
                    if (timing != null) {
                        // Only a call whose time window holds now is said. lastChase stays set
                        // after its chase ends, so its calls keep being checked by time.
                        foreach (DogUtterance word in chases?.ChaseCalls(lastChase.chase, timing) ?? NoCalls) {
                            if (seconds >= word.start && seconds < word.start + word.length) { Saying = word; break; }
                        }
                    }
                }

                // Mouth opening and time since opening follow the current utterance through the
                // archive's timing; silence closes the mouth, and -1 marks no opening.
                Visual.Mouth = Saying.HasValue ? BridgeVoice.Mouth(AdoptedDogs.VoiceTiming, Saying, seconds) : 0;
                Visual.SinceOpen = Saying.HasValue ? BridgeVoice.SinceOpen(AdoptedDogs.VoiceTiming, Saying, seconds) : -1;

                // The greeting drives wag, tail height, alertness and panting together. The dog
                // looks at the greeting point only while it is still and not startled.
                float greeting = AdoptedDogs.Greeting(State, now);
                Drawn = new DogState {
                    position = new Vector2((float)x, (float)z), forward = forward, velocity = state.velocity,
                    wag = greeting, tailUp = greeting, alert = AdoptedDogs.SniffSeconds * greeting, pant = 0.5f * greeting,
                    look = greeting > 0 && !moving && !looking ? AdoptedDogs.GreetPoint(State) : null,
                    pose = pose, poseWeight = weight,
                    pose2 = pose2, pose2Weight = weight2, sniff = sniff, activity = activity,
                };
                var mood = AdoptedDogs.TailMood((string)State["action"], (string)State["activity"], looking, 0);
                Drawn.wag = Mathf.Max(Drawn.wag, mood.wag);
                Drawn.tuck = mood.tuck;
                Drawn.sway = mood.sway;
                Drawn.thump = mood.thump;
                // The chase's own turn, look and pose, the pose only when the dog is not settled into another.
                if (scripted) {
                    Drawn.turnRate = state.turnRate;
                    Drawn.look = state.look;
                    Drawn.chasing = state.chasing;
                    // The chase's pose is used only when both of the dog's own pose weights are
                    // below 0.01, so a settled sit or lie is not overridden.
                    if (state.poseWeight > 0 && weight < 0.01f && weight2 < 0.01f) { Drawn.pose = state.pose; Drawn.poseWeight = state.poseWeight; }
                }
                // Panting after a chase, fading over the next few minutes.
                if (lastChase != null && seconds > lastChase.chase.end && seconds - lastChase.chase.end < 240) {
                    // Example: 90 s after a chase ends, pant is at least e^-1 ≈ 0.37. From 240 s
                    // on (about 0.07) the chase adds nothing.
                    Drawn.pant = Mathf.Max(Drawn.pant, (float)Math.Exp(-(seconds - lastChase.chase.end) / 90));
                }

                // A get-up at the end of a rest, or an action offered during it that ends clear of the stand.
                if (!moving && !looking && !scripted) {
                    // Past standAt, a dog with a get-up plays it so that it ends GetUpEndSeconds
                    // before the wake. The clip starts at until/1000 - length - 0.3, which is 1.2
                    // s after standAt.
                    bool rising = getUp != DogAction.None && now >= standAt;
                    // Rest actions are offered only to a dog fully settled in one pose, with no
                    // previous pose still blending.
                    DogAction action; double from;
                    if (rising) { (action, from) = (getUp, until / 1000 - DogSchedule.ActionLength(getUp) - GetUpEndSeconds); }
                    else if (weight < 1 || weight2 > 0) { action = DogAction.None; from = 0; }
                    else { (action, from) = AdoptedDogs.RestAction(seed, activity, seconds); }
                    float length = DogSchedule.ActionLength(action);
                    if (action != DogAction.None && seconds >= from && seconds < from + length) {
                        // An offered rest action must end more than 0.5 s before standAt; the
                        // get-up itself is exempt.
                        if (rising || from + length < standAt / 1000 - 0.5) {
                            Drawn.action = action; Drawn.actionTime = (float)(seconds - from); Drawn.actionLength = length;
                        }
                    }
                }
                Visual.Update(Drawn, deltaTime, eye, daylight);
                // The beam is placed after the visual, so it sits under this frame's body.
                PlaceBeam(groundY);
                return true;
            }

            /// <summary>
            /// Whether a chase is moving this dog now, and where: a resting dog may be drawn into one, and once it is over
            /// - or the dog's own place has moved on - it is walked back. On the way out the offset left from where its
            /// own place is is kept, to be walked off.
            /// </summary>
            bool Away(AdoptedDogChases chases,
                double seconds, Vector2 place, Vector2 authority, bool moving, double until, double standAt,
                bool looking, string activity, SiteData site, ref DogState state) {
                // A dog counts as resting only when it is still, not looking, in a calm activity,
                // before its stand time, and with its correction settled below 0.05.
                bool resting = !moving && !looking && (activity is "stand" or "sit" or "lie" or "sniff")
                    && seconds * 1000 < standAt && correction.Offset < 0.05;
                // A new chase is considered only with no episode and no offset left to walk off,
                // and not on the first frame. Consider is given the span since the previous check.
                if (episode == null && resting && offset == Vector2.zero && !double.IsNaN(chaseChecked)) {
                    AdoptedDogChases.Episode e = chases.Consider(seed, chaseChecked, seconds, authority, forward);
                    if (e != null) { episode = lastChase = e; }
                }
                chaseChecked = seconds;
                if (episode == null) { return false; }
                // A finished chase becomes a way back once the dog should be walking or its own
                // place is over 1 m from where it rested. A way back is replanned whenever its
                // goal drifts over 1 m from the episode's rest point.
                if (episode.chase != null ? seconds >= episode.chase.end && (moving || (place - episode.restPoint).sqrMagnitude > 1) : (Goal(place, moving, site) - episode.restPoint).sqrMagnitude > 1) {
                    // The way back starts from where the dog is drawn, facing its drawn heading.
                    episode = chases.WayBack(seed, Drawn.position, Drawn.forward, Goal(place, moving, site), seconds);
                }
                // The episode fills the state while it runs, and false means it is over.
                if (episode.Sample(seconds, ref state)) { return true; }
                episode = null;
                // The gap between the drawn spot and the dog's own place becomes the offset walked
                // off at RejoinSpeed; a gap under 5 cm (0.0025 squared) is dropped.
                offset = Drawn.position - place;
                if (offset.sqrMagnitude < 0.0025f) { offset = Vector2.zero; }
                return false;
            }

            /// <summary>Where this dog is headed: the end of its walk while it walks, else its place.</summary>
            Vector2 Goal(Vector2 place, bool moving, SiteData site) {
                // A still dog, or one without arrival times, heads for its current place.
                if (!moving || !(State["motion"]?["arrivalTimes"] is JArray visits) || visits.Count == 0) { return place; }
                // Samples the record at the last arrival time to find where the walk ends; null
                // falls back to the place.
                var arrival = AdoptedDogs.Sample(State, (double)visits[visits.Count - 1], site.CellsByIndex);
                return arrival.HasValue ? new Vector2((float)arrival.Value.x, (float)arrival.Value.z) : place;
            }

            void HideBeam() {
                if (Beam != null && Beam.activeSelf) { Beam.SetActive(false); }
            }

            /// <summary>
            /// Places the beam on the terrain under this dog while highlighting is on, every frame, since the dog moves.
            /// </summary>
            void PlaceBeam(System.Func<float, float, float> groundY) {
                if (Beam == null) { return; }
                // Shown only while highlighting is on and the dog is active; SetActive is called
                // only when that changes.
                bool shown = AnimalHighlight.Shown && Visual.Root != null && Visual.Root.activeInHierarchy;
                if (Beam.activeSelf != shown) { Beam.SetActive(shown); }
                if (!shown) { return; }
                Vector3 body = Visual.Root.transform.position;
                (float sx, float sz) = SiteFrame.FromUnity(body);
                // Takes x and z from the body, and the height from the ground function at that
                // point's site coordinates.
                Beam.transform.position = new Vector3(body.x, groundY(sx, sz), body.z);
            }

            /// <summary>
            /// Example: a dog sitting at weight 1 is asked to lie. Sit moves to the second slot at
            /// weight 1, Lie starts at 0 and rises over PoseSeconds, and Sit is dropped once Lie
            /// reaches 1.
            /// </summary>
            void Settle(DogPose wanted, float step) {
                // Standing has no pose slot of its own: both weights fall toward zero at the same
                // rate.
                if (wanted == DogPose.Stand) {
                    weight = Mathf.MoveTowards(weight, 0, step);
                    weight2 = Mathf.MoveTowards(weight2, 0, step);
                    return;
                }
                if (pose != wanted) {
                    // A change in mid-blend (weight above 0.001) keeps the old non-stand pose in
                    // the second slot, replacing whatever was there; the new pose starts from 0.
                    if (weight > 0.001f && pose != DogPose.Stand) { pose2 = pose; weight2 = weight; }
                    pose = wanted;
                    weight = 0;
                }
                weight = Mathf.MoveTowards(weight, 1, step);
                if (weight >= 1) { weight2 = 0; }
            }

            /// <summary>
            /// Leaves the shared space first, so no other animal keeps avoiding it. Outside play
            /// mode, Herd.Kill removes the root instead of Visual.Destroy.
            /// </summary>
            public void Destroy() {
                AmbientSpace.Forget(this);
                if (Application.isPlaying) { Visual.Destroy(); } else { Herd.Kill(Visual.Root); }
                Herd.Kill(Beam);
            }
        }
    }
}
