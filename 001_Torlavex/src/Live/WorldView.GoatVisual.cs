/*
 * Drives each goat's on-screen body from its JSON movement record and holds small digest maps used
 * by the world view. On each frame, GoatVisual.Update samples the record at the current time, or
 * at the moment of death while dying. It then resolves a ground position, layers a smoothing
 * correction, any startle walk and a decor push on top, turns the heading toward the motion, and
 * sets lying, look target, gait and voice. Finally it reports finished or blocked commands through
 * the submit callback. Startle only arms a StartleWalk, which Update plays out through StartleAt.
 * Vanish takes over from Update for a goat that bolts or walks out, and SetDeathOpacity fades
 * copied materials for both dying and vanishing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Live
{
    public sealed partial class WorldView : MonoBehaviour, IAnimalObstacleSource, IAnimalCoverSource, IWorldView
    {
        private sealed partial class Digest
        {
            /// <summary>
            /// Plant entries keyed by string, each holding the visual record, the site cell and the
            /// index state together; a new Digest starts from the Empty map with no plants.
            /// </summary>
            public PersistentMap<string, (PlantVisual.Record Record, SiteData.Cell Cell, PlantIndex.Plant Plant)> Plants
                = PersistentMap<string, (PlantVisual.Record Record, SiteData.Cell Cell, PlantIndex.Plant Plant)>.Empty;

            /// <summary>
            /// Integer per string key; starts from the Empty map.
            /// </summary>
            public PersistentMap<string, int> Looks = PersistentMap<string, int>.Empty;

            /// <summary>
            /// Species names collected into this digest; a set, so duplicates collapse.
            /// </summary>
            public HashSet<string> Species = new();
        }

        private sealed partial class GoatVisual : IGoatCaller
        {
            /// <summary>
            /// Smoothing applied to the sampled position each frame with a delta clamped to 0.1 s.
            /// </summary>
            private GoatMotion.Correction correction;
            /// <summary>
            /// Passed by ref to DecorSpace.Active.Step every frame, so the push keeps its state
            /// from one frame to the next.
            /// </summary>
            private DecorLeash decorLeash;
            /// <summary>
            /// Item1/Item2 hold the raw sampled x and z, Item3/Item4 the drawn x and z after
            /// correction, startle and push, Item5 walking, Item6 whether a look target was chosen,
            /// and Item7 the gait step cycles.
            /// </summary>
            public (double id, double t, float heading, float speed, bool destination, bool returning, double kindAt) Trace;
            public readonly GameObject Root;
            /// <summary>
            /// Movement record read throughout; while it is null, Update does nothing and Startle
            /// refuses.
            /// </summary>
            public JObject State;
            /// <summary>
            /// When set, CanVanish is false and a missing heading is seeded from the id hash; with
            /// ReviewLies set, the goat also lies down whenever it rests.
            /// </summary>
            public bool Review;
            public bool ReviewLies;
            /// <summary>
            /// When true, Caller never reports eating, and the flag is handed to GoatRest.Rests.
            /// </summary>
            public bool Pasture;
            /// <summary>
            /// Blend from 0 (standing) to 1 (lying); above 0.5 it sets life.Lying, and it also
            /// scales the startle rise delay and is passed to GoatVoice.MayCall.
            /// </summary>
            private float lying;
            /// <summary>
            /// Seconds of unbroken rest; reset to 0 on any frame where the goat does not rest.
            /// </summary>
            private float still;
            private readonly float lieAfter;
            private readonly bool liesAtNight;
            /// <summary>
            /// Full transitions of lying: 1.6 s to lie down, 0.8 s to rise in place, 0.3 s to rise
            /// while walking, so a fully lying goat that starts walking is up within 0.3 s.
            /// </summary>
            private const float LieSeconds = 1.6f;
            private const float RiseSeconds = 0.8f;
            private const float RiseMovingSeconds = 0.3f;
            private readonly string id;
            private readonly GameObject highlight;
            private readonly GoatGait gait;
            /// <summary>
            /// Radians from Atan2(x, z), so 0 faces +z in site space; stays null until the first
            /// Update or Face.
            /// </summary>
            private double? heading;
            private double? targetHeading;
            /// <summary>
            /// Blend state carried by ref through GoatMotion.DeathHeading while dying, and cleared
            /// as soon as the goat is alive again.
            /// </summary>
            private (double, double)? deathHeadingBlend;
            /// <summary>
            /// Per renderer: its original shared materials, their fading copies and its original
            /// shadow mode; built on the first SetDeathOpacity call.
            /// </summary>
            private List<(Renderer, Material[], Material[], ShadowCastingMode)> deathFade;
            private readonly uint voiceKey;
            /// <summary>
            /// Flat pairs of start and end times for mouth opening, played from speechAt and sped
            /// up by speechPitch.
            /// </summary>
            private float[] speech;
            private float speechPitch;
            private float speechAt;
            /// <summary>
            /// Null when the gait could not be built or no goat material exists; every use guards
            /// for that.
            /// </summary>
            private readonly GoatLife life;
            /// <summary>
            /// Per-goat copy of the goat material shared by all skinned renderers; Destroy releases
            /// it.
            /// </summary>
            private readonly Material coat;
            /// <summary>
            /// Cache for IdleCommand, so the idle command string is rebuilt only when the cell or
            /// the departure time changes.
            /// </summary>
            private string idleIndex;
            private string idleCommand;
            /// <summary>
            /// Metres run while vanishing, fed to the gait as its distance.
            /// </summary>
            private double boltDistance;
            /// <summary>
            /// Unit direction in site x/z used by the bolt or walk-out.
            /// </summary>
            private Vector2 boltDirection;
            /// <summary>
            /// Non-null from the moment Startle arms a walk until StartleAt sees it Done or the
            /// goat dead.
            /// </summary>
            private StartleWalk startle;
            /// <summary>
            /// A bolt fades linearly to nothing over 1.3 s.
            /// </summary>
            public const float BoltSeconds = 1.3f;
            private bool walkingOut;
            /// <summary>
            /// A walk-out keeps full opacity until 4.5 − 1.2 = 3.3 s, then fades to zero at 4.5 s.
            /// </summary>
            private const float WalkOutSeconds = 4.5f;
            private const float WalkOutFadeSeconds = 1.2f;

            public float Lying => lying;

            public GameObject Highlight => highlight;

            /// <summary>
            /// Null when no gait exists.
            /// </summary>
            public (Vector3 position, bool down)[] Soles() => gait?.Soles();

            /// <summary>
            /// Falls back to 0.6 above the root when there is no life or no head.
            /// </summary>
            UnityEngine.Vector3 IGoatCaller.Head => life?.Head != null
                ? life.Head.position
                : Root.transform.position + Vector3.up * 0.6f;
            /// <summary>
            /// True once Root is destroyed, because a destroyed Unity object compares equal to
            /// null.
            /// </summary>
            bool IGoatCaller.Gone => Root == null;
            /// <summary>
            /// Stores the mouth timeline; TendSpeech replays it every frame until it is over.
            /// </summary>
            void IGoatCaller.Speak(float[] mouth, float pitch)
            {
                speech = mouth;
                speechPitch = pitch;
                speechAt = Time.unscaledTime;
            }

            /// <summary>
            /// The goat is a kid only when it has a birth time and its sampled size is below 1;
            /// born is that time converted from ms to seconds. Pitch falls with the square root of
            /// the look size, so a look size of 1.44 gives 1/1.2, about 0.83 of the key's pitch.
            /// </summary>
            public GoatCaller Caller(double nowMs)
            {
                bool kid = State?["bornAt"] != null && GoatMotion.SizeAt(State, nowMs) < 1;
                float realSize = life?.Look.size ?? 1;
                return new GoatCaller
                {
                    goat = this,
                    id = id,
                    key = voiceKey,
                    at = Root.transform.position,
                    kid = kid,
                    buck = life?.Look.buck ?? false,
                    eating = !Pasture && (string)State?["motionStopReason"] == "meal",
                    parent = kid ? (string)State["parentId"] : null,
                    born = kid ? (double)State["bornAt"] / 1000 : 0,
                    pitch = GoatVoice.PitchOf(voiceKey) / Mathf.Sqrt(realSize),
                };
            }

            /// <summary>
            /// The limit is compared with the squared distance, so a limit of 400 admits goats
            /// within 20 m; the square root is taken only for callers that are kept.
            /// </summary>
            public void AddCaller(Vector3 ear, float limit, double nowMs, List<GoatCaller> into)
            {
                if (Root == null || !Root.activeInHierarchy)
                {
                    return;
                }

                float squared = (Root.transform.position - ear).sqrMagnitude;
                if (squared > limit || !GoatVoice.MayCall(State, lying))
                {
                    return;
                }

                GoatCaller caller = Caller(nowMs);
                caller.meters = Mathf.Sqrt(squared);
                into.Add(caller);
            }

            /// <summary>
            /// Time is scaled by pitch, so a higher voice runs through the same timeline faster.
            /// With [0, 0.2, 0.3, 0.5] and pitch 2, the mouth is closed at 0.12 s (t = 0.24). At
            /// 0.25 s, t = 0.5 is past every end, so speech is cleared. A trailing odd entry is
            /// ignored.
            /// </summary>
            private void TendSpeech()
            {
                if (speech == null || life == null)
                {
                    return;
                }

                float t = (Time.unscaledTime - speechAt) * speechPitch;
                bool open = false;
                bool over = true;
                for (int i = 0; i + 1 < speech.Length; i += 2)
                {
                    if (t < speech[i + 1])
                    {
                        over = false;
                    }
                    if (t >= speech[i] && t < speech[i + 1])
                    {
                        open = true;
                    }
                }

                life.Speaking = open;
                if (over)
                {
                    speech = null;
                }
            }

            private readonly List<string> reportedCommands = new();
            /// <summary>
            /// NaN makes the first IdleCommand call rebuild, since NaN never equals the departure
            /// time.
            /// </summary>
            private double idleDeparted = double.NaN;
            /// <summary>
            /// Negative means not vanishing; Vanish sets it to 0 on its first call, and Startle
            /// refuses from then on.
            /// </summary>
            private float vanishSeconds = -1f;
            /// <summary>
            /// Reused length cache, handed to GoatMotion.RouteDistance only while KeepRouteLengths
            /// is set.
            /// </summary>
            private readonly GoatMotion.RouteLengths routeLengths = new();

            /// <summary>
            /// Voice key, night-lying habit and lie delay all come from the id hash, so they stay
            /// the same for a given id. If the gait fails, the error is logged and gait stays null.
            /// The goat then gets no life, coat or LOD group.
            /// </summary>
            public GoatVisual(string id, GameObject root, Material ghostTemplate, ModelLibrary models)
            {
                this.id = id;
                uint key = GoatLook.Hash(id);
                voiceKey = key;
                liesAtNight = GoatRest.LiesAtNight(key);
                lieAfter = GoatRest.LieAfterSeconds(key);
                Root = root;
                Root.name = id;
                MotionWatch.Add(Root, 1f, "goat");
                if (ghostTemplate != null)
                {
                    highlight = AnimalHighlight.Create(Root.transform, ghostTemplate, AnimalHighlight.Goat, "Goat highlight");
                }

                try
                {
                    gait = GoatGait.Create(Root.transform, models);
                }
                catch (Exception e)
                {
                    Debug.LogError("Goat " + id + " shows no gait: " + e.Message);
                }

                if (gait != null && models.goatMaterial != null)
                {
                    life = GoatLife.Create(Root.transform, gait.Rig, id);
                    gait.Life = life;
                    coat = new Material(models.goatMaterial) { name = "Goat coat " + id };
                    // Falls back to the look derived from the id when life came back without one.
                    GoatLookMaterial.ApplyTo(life?.Look ?? GoatLook.For(id), coat);
                    var skins = new List<Renderer>();
                    foreach (SkinnedMeshRenderer skin in Root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        // sharedMaterials hands back a copy of the array, so the coat is written
                        // into that copy and assigned back.
                        Material[] materials = skin.sharedMaterials;
                        for (int i = 0; i < materials.Length; i++)
                        {
                            materials[i] = coat;
                        }
                        skin.sharedMaterials = materials;
                        skin.skinnedMotionVectors = Wildlife.MotionVectors;
                        skin.motionVectorGenerationMode = Wildlife.MotionVectors
                            ? MotionVectorGenerationMode.Object
                            : MotionVectorGenerationMode.Camera;
                        skins.Add(skin);
                    }

                    Renderer body = skins.Find(r => r.name == "GoatBody");
                    Renderer far = skins.Find(r => r.name == "GoatBodyLOD1");
                    if (body != null && far != null)
                    {
                        // The near body shows down to 7% of screen height, the far body down to
                        // 0.01%; below that, the goat is culled.
                        Root.AddComponent<LODGroup>().SetLODs(new[]
                        {
                            new LOD(0.07f, new[] { body }),
                            new LOD(0.0001f, new[] { far }),
                        });
                    }
                }
            }

            /// <summary>
            /// Builds "index:departedAt", so the gait sees a new idle command whenever the goat
            /// settles in another cell or departs again.
            /// </summary>
            private string IdleCommand(string currentIndex)
            {
                double departed = ((double?)State["departedAt"]).GetValueOrDefault();
                if (currentIndex != idleIndex || departed != idleDeparted)
                {
                    idleIndex = currentIndex;
                    idleDeparted = departed;
                    idleCommand = $"{currentIndex}:{State["departedAt"]}";
                }
                return idleCommand;
            }

            public bool Startled => startle != null;

            /// <summary>
            /// Sets both the current and the target heading, so the goat turns at once with no
            /// smoothing.
            /// </summary>
            public void Face(Vector2 facing)
            {
                heading = targetHeading = Math.Atan2(facing.x, facing.y);
            }

            /// <summary>
            /// Refuses when there is no record, the goat is dead, inactive, vanishing, already
            /// startled or mid-leap, or more than 15 m from the strike. The plan and direction come
            /// from the seed and a key built from id and fall, so the same fall gives the same
            /// reaction.
            /// </summary>
            public bool Startle(double nowMs, Vector2 strike, Vector3 strikeUnity, string fall, uint seed, SiteData site, FenceMovementIndex fences)
            {
                if (State == null || State["deathAt"] != null || !Root.activeSelf || vanishSeconds >= 0f || startle != null)
                {
                    return false;
                }
                if (GoatLeap.Jumping(State))
                {
                    return false;
                }

                var (x, z) = SiteFrame.FromUnity(Root.transform.position);
                var at = new Vector2(x, z);
                float distance = Vector2.Distance(at, strike);
                if (distance > 15f)
                {
                    return false;
                }

                string key = AnimalStartle.Key(id, fall);
                AnimalStartle.GoatPlan plan = AnimalStartle.Goat(seed, key, distance);
                Vector2 away = AnimalStartle.Away(strike, at, seed, key);
                double awayHeading = Math.Atan2(away.x, away.y);
                if (heading is double current)
                {
                    // IEEERemainder wraps the turn into [−π, π]; with a heading of 0 and an away
                    // heading of 3π/2, the remainder is −π/2.
                    plan.turn = AnimalStartle.GoatTurn(Math.IEEERemainder(awayHeading - current, 2 * Math.PI), 2 * Math.PI / 3);
                }

                CellLocator locator = CellLocator.For(site);
                string hex = locator.Find(at.x, at.y)?.index;
                startle = new StartleWalk
                {
                    startMs = nowMs + plan.delay * 1000,
                    riseLag = lying > 0.05f ? RiseSeconds * lying : 0f,
                    way = away,
                    plan = plan,
                    distance = AnimalStartle.Clear(at, away, plan.distance, p =>
                    {
                        if (SiteAnimals.Blocked(site, p))
                        {
                            return true;
                        }
                        string cell = locator.Find(p.x, p.y)?.index;
                        if (cell == null || hex != null && cell != hex && fences != null && fences.Blocked(hex, cell))
                        {
                            return true;
                        }
                        hex = cell;
                        return false;
                    }),
                    command = "startle:" + fall,
                    strike = strikeUnity,
                };
                return true;
            }

            /// <summary>
            /// Adds the startle offset to x and z and returns true while the walk is under way.
            /// Death or a Done phase clears the walk. Before startMs, the phase stays Before;
            /// during the rise lag, it is Turn with no offset.
            /// </summary>
            private bool StartleAt(double now, bool alive, ref float x, ref float z, out AnimalStartle.GoatPhase phase)
            {
                phase = AnimalStartle.GoatPhase.Before;
                if (startle == null)
                {
                    return false;
                }
                if (!alive)
                {
                    startle = null;
                    return false;
                }

                float seconds = (float)((now - startle.startMs) / 1000);
                if (seconds < 0f)
                {
                    return false;
                }

                float moving = seconds - startle.riseLag;
                float along = 0f;
                float rest = 0f;
                phase = moving < 0f
                    ? AnimalStartle.GoatPhase.Turn
                    : AnimalStartle.GoatAt(in startle.plan, startle.distance, moving, out along, out _, out rest);
                if (phase == AnimalStartle.GoatPhase.Done)
                {
                    startle = null;
                    return false;
                }

                // Travel adds absolute changes of along, so going out 3 m and back 1 m counts 4 m
                // for the gait.
                startle.travel += Mathf.Abs(along - startle.lastAlong);
                startle.lastAlong = along;
                // The goat counts as turned back on the Back leg, or while looking with under 1.5
                // s of rest left.
                startle.turnedBack = phase == AnimalStartle.GoatPhase.Back || phase == AnimalStartle.GoatPhase.Look && rest < 1.5f;
                x += startle.way.x * along;
                z += startle.way.y * along;
                return true;
            }

            public string Id => id;

            /// <summary>
            /// A dying, inactive, gaitless or review goat never vanishes.
            /// </summary>
            public bool CanVanish => gait != null && State != null && State["deathAt"] == null && Root.activeSelf && !Review;

            public void StartWalkOut(Vector2 direction)
            {
                walkingOut = true;
                // A near-zero direction falls back to Vector2.left.
                boltDirection = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector2.left;
            }

            /// <summary>
            /// Walk-out at 3.9 s gives (4.5 − 3.9) / 1.2 = 0.5; a bolt at 0.65 s gives 1 − 0.65 /
            /// 1.3 = 0.5.
            /// </summary>
            public float VanishOpacity
            {
                get
                {
                    if (vanishSeconds < 0f)
                    {
                        return 1f;
                    }
                    return walkingOut
                        ? Mathf.Clamp01((WalkOutSeconds - vanishSeconds) / WalkOutFadeSeconds)
                        : Mathf.Max(0f, 1f - vanishSeconds / BoltSeconds);
                }
            }

            public float VanishSeconds => Mathf.Max(0f, vanishSeconds);

            /// <summary>
            /// Called each frame in place of Update and returns false once opacity reaches 0. On
            /// the first call, a bolt heads along the current facing, or straight away from the eye
            /// when the eye is more than 0.1 m off horizontally.
            /// </summary>
            public bool Vanish(float deltaTime, Func<float, float, float> groundY, Vector3? eye)
            {
                if (highlight != null && highlight.activeSelf)
                {
                    highlight.SetActive(false);
                }

                float dt = Mathf.Clamp(deltaTime, 0f, 0.1f);
                var (x, z) = SiteFrame.FromUnity(Root.transform.position);
                if (vanishSeconds < 0f)
                {
                    vanishSeconds = 0f;
                    if (!walkingOut)
                    {
                        float facing = (float)heading.GetValueOrDefault();
                        boltDirection = new Vector2(Mathf.Sin(facing), Mathf.Cos(facing));
                        if (eye is Vector3 eyeAt)
                        {
                            var (eyeX, eyeZ) = SiteFrame.FromUnity(eyeAt);
                            var fromEye = new Vector2(x - eyeX, z - eyeZ);
                            if (fromEye.sqrMagnitude > 0.01f)
                            {
                                boltDirection = fromEye.normalized;
                            }
                        }
                    }
                }

                vanishSeconds += dt;
                float opacity = VanishOpacity;
                if (opacity <= 0f)
                {
                    return false;
                }

                float scale = Root.transform.localScale.x;
                // A bolt speeds up from 2 to 4.2 over 0.3 s, and a walk-out moves at 1.6. Both
                // scale by localScale over 0.9 × look size, so scale 0.9 with look size 1 walks
                // out at 1.6 m/s.
                float speed = (walkingOut ? 1.6f : Mathf.Lerp(2f, 4.2f, Mathf.Clamp01(vanishSeconds / 0.3f)))
                    * scale / (GoatScale * (life?.Look.size ?? 1f));
                boltDistance += speed * dt;
                x += boltDirection.x * speed * dt;
                z += boltDirection.y * speed * dt;
                heading = GoatMotion.SmoothHeading(heading.GetValueOrDefault(), Math.Atan2(boltDirection.x, boltDirection.y), dt * (walkingOut ? 1.8f : 3f));
                Root.transform.position = SiteFrame.ToUnity(x, groundY(x, z), z);
                TendSpeech();
                life?.Tick(dt, false, !walkingOut, false, Root.transform.position, null, Root.transform, gait.Rig.forwardSign);
                gait.Update(walkingOut ? "walk-out" : "bolt", boltDistance, scale, false, true, groundY, (float)heading.Value, walkingOut ? "walk" : "run", dt, default(GoatLeap));
                // During the first 0.3 s, a bolt lifts the body on a half sine, as a hop.
                if (!walkingOut && vanishSeconds < 0.3f)
                {
                    Root.transform.position += Vector3.up * (RetireSeconds * scale * Mathf.Sin(vanishSeconds / 0.3f * Mathf.PI));
                }
                SetDeathOpacity(opacity);
                return true;
            }

            /// <summary>
            /// Releases the coat and any fading copies along with the root.
            /// </summary>
            public void Destroy()
            {
                AmbientSpace.Forget(this);
                ClearDeathOpacity();
                if (coat != null)
                {
                    UnityEngine.Object.Destroy(coat);
                }
                UnityEngine.Object.Destroy(Root);
            }

            public void Update(double now, float deltaTime, SiteData site, Func<float, float, float> groundY, FenceMovementIndex fences, bool highlighted, Func<JObject, bool> submit, Vector3? eye, float night = 0f)
            {
                if (State == null)
                {
                    return;
                }

                // While dying, motion is sampled frozen at death.Item1; Item2 drives the sit and
                // the heading blend, and Item3 the opacity.
                var death = GoatMotion.Death(State, now);
                double sampledAt = death.HasValue ? death.Value.Item1 : now;
                GoatMotion.Sample sample = GoatMotion.SampleAt(State, sampledAt);
                // Age size × 0.9 × look size, later multiplied by the distance boost; dividing by
                // boost and 0.9 gets back the body size used below.
                float size = (float)GoatMotion.SizeAt(State, sampledAt) * GoatScale * (life?.Look.size ?? 1f);
                float boost = 1f;
                // The distance boost applies only with a camera eye and a life rig.
                if (eye is Vector3 eyeAt && life != null)
                {
                    var (eyeX, eyeZ) = SiteFrame.FromUnity(eyeAt);
                    boost = GoatDisplay.DistanceBoost(
                        Torlavex.CameraControl.ViewZoom.DetailDistance(Vector3.Distance(eyeAt, Root.transform.position)),
                        eyeAt.y - groundY(eyeX, eyeZ));
                }

                size *= boost;
                Root.transform.localScale = Vector3.one * size;
                if (highlight != null)
                {
                    // Counter-scales the highlight so the boost does not enlarge it.
                    highlight.transform.localScale = Vector3.one / boost;
                }

                bool blocked = false;
                // Blocking is checked only while alive and between two distinct cells; with a
                // motion object, the check follows the current hop.
                if (!death.HasValue && sample.From != sample.To)
                {
                    var hopMotion = State["motion"] as JObject;
                    blocked = hopMotion != null
                        ? GoatJump.HopBlocked(hopMotion, sample.Hop, fences)
                        : fences.Blocked(sample.From, sample.To);
                }

                string currentIndex = (string)State["currentIndex"];
                var located = GoatMotion.Position(State, sample, site.CellsByIndex, blocked);
                // Without a position, the goat keeps last frame's placement and nothing is
                // reported.
                if (!located.HasValue)
                {
                    return;
                }

                var position = located.Value;
                float x = (float)position.Item1;
                float z = (float)position.Item2;
                Trace.Item1 = position.Item1;
                Trace.Item2 = position.Item2;
                // The order is correction, then startle offset, then decor push, so the push acts
                // on the final drawn point.
                var (correctedX, correctedZ) = correction.Apply(x, z, Mathf.Clamp(deltaTime, 0f, 0.1f));
                x = (float)correctedX;
                z = (float)correctedZ;
                bool startled = StartleAt(now, !death.HasValue, ref x, ref z, out AnimalStartle.GoatPhase phase);
                Vector2 push = DecorSpace.Active.Step(ref decorLeash, new Vector2(x, z), 0.25f * size / boost / GoatScale, Mathf.Clamp(deltaTime, 0f, 0.1f), 0f);
                x += push.x;
                z += push.y;
                Root.transform.position = SiteFrame.ToUnity(x, groundY(x, z), z);

                // Counts as moving only when speed exceeds 1e-4; otherwise the last target heading
                // is kept.
                bool moving = position.Item3 * position.Item3 + position.Item4 * position.Item4 > 1e-8;
                if (moving)
                {
                    targetHeading = Math.Atan2(position.Item3, position.Item4);
                }
                // A motion whose departure is still in the future leaves the goat standing.
                if (State["motion"] is JObject pending && (double?)pending["departedAt"] > now)
                {
                    moving = false;
                }
                if (Review && !heading.HasValue)
                {
                    // Hash mod 628 / 100 gives a fixed start heading between 0 and 6.27 rad.
                    heading = GoatLook.Hash(id) % 628u / 100d;
                }
                if (startled)
                {
                    // A startled goat faces away from the strike, or back toward it once turned
                    // back.
                    targetHeading = startle.turnedBack
                        ? Math.Atan2(-startle.way.x, -startle.way.y)
                        : Math.Atan2(startle.way.x, startle.way.y);
                }

                double target = targetHeading ?? heading.GetValueOrDefault();
                float dt = Mathf.Clamp(deltaTime, 0f, 0.1f);
                if (death.HasValue)
                {
                    heading = GoatMotion.DeathHeading(ref deathHeadingBlend, heading, target, death.Value.Item2);
                }
                else
                {
                    heading = heading.HasValue ? GoatMotion.SmoothHeading(heading.Value, target, dt) : target;
                }

                float facing = (float)heading.Value;
                // The highlight is hidden while dying.
                bool shown = highlighted && !death.HasValue;
                if (highlight != null && highlight.activeSelf != shown)
                {
                    highlight.SetActive(shown);
                }

                // A dying goat sits and fades, then returns early, so no rest, gait or command
                // reports run.
                if (death.HasValue)
                {
                    var dying = death.Value;
                    if (gait != null)
                    {
                        gait.Sit((float)dying.Item2, size, facing, groundY);
                    }
                    else
                    {
                        Root.transform.rotation = SiteFrame.YawToUnity(facing);
                    }
                    SetDeathOpacity((float)dying.Item3);
                    return;
                }

                ClearDeathOpacity();
                deathHeadingBlend = null;
                float body = size / boost / GoatScale;
                AmbientSpace.Report(this, new AmbientBody
                {
                    position = new Vector2(x, z),
                    forward = new Vector2(Mathf.Sin(facing), Mathf.Cos(facing)),
                    halfLength = 0.34f * body,
                    radius = RetireSeconds * body,
                });
                Torlavex.Vegetation.VegetationOcclusion.NoteMover(Root.transform.position + Vector3.up * (0.45f * size / GoatScale), 1f * size / GoatScale);

                var motion = State["motion"] as JObject;
                bool walking = moving && !blocked && !sample.Done;
                if (startled)
                {
                    walking = phase == AnimalStartle.GoatPhase.Away || phase == AnimalStartle.GoatPhase.Back;
                }

                // Startled goats never rest. Lying down needs rest plus either review lying, or
                // night above 0.5 for a night-lier after lieAfter seconds still.
                bool rests = !startled && gait != null && GoatRest.Rests(State, now, walking, blocked, Pasture);
                still = rests ? still + dt : 0f;
                bool liesDown = rests && (Review && ReviewLies || liesAtNight && night > 0.5f && still > lieAfter);
                lying = Mathf.MoveTowards(lying, liesDown ? 1 : 0, dt / (liesDown ? LieSeconds : walking ? RiseMovingSeconds : RiseSeconds));

                // Leaps happen only on an ordinary walk with a sampled distance, and any leap
                // cancels lying at once.
                GoatLeap leap = !startled && walking && sample.Distance is double travelled
                    ? GoatLeap.At(motion, travelled, size)
                    : default(GoatLeap);
                if (leap.Active)
                {
                    lying = 0f;
                }
                if (life != null)
                {
                    life.Lying = lying > 0.5f;
                }

                TendSpeech();
                if (life != null)
                {
                    Vector3 top = Root.transform.position + Root.transform.up * size;
                    string lookedIn = (string)State["lookedIn"];
                    // The goat looks at the camera only while the look was in its current cell and
                    // lookUntil is still ahead.
                    bool looking = lookedIn != null && lookedIn == currentIndex && (double?)State["lookUntil"] > now;
                    Vector3? lookAt = looking && eye.HasValue ? eye : null;
                    // In the Look phase of a startle, the goat stares 0.4 above the strike
                    // instead.
                    if (startled && phase == AnimalStartle.GoatPhase.Look && !startle.turnedBack)
                    {
                        lookAt = startle.strike + Vector3.up * 0.4f;
                    }

                    Trace.Item6 = lookAt.HasValue;
                    using (PerfMarkers.GoatLife.Auto())
                    {
                        life.Tick(dt, !walking, !startled && walking && (string)motion?["gait"] == "run",
                            !startled && (string)State["motionStopReason"] == "meal", top, lookAt, Root.transform, gait.Rig.forwardSign);
                    }
                }

                Trace.Item3 = x;
                Trace.Item4 = z;
                Trace.Item5 = walking;
                // Without a gait, yaw and leap lift are applied to the root directly.
                if (gait == null)
                {
                    Root.transform.rotation = SiteFrame.YawToUnity(facing);
                    Root.transform.position += Vector3.up * leap.Lift;
                }
                else if (startled)
                {
                    // Startled steps use the startle command and travel, the walk gait, never
                    // blocked and with no leap.
                    GoatGaitPhase.Step step = lying > 0f
                        ? gait.Rest(lying, startle.command, startle.travel, size, false, walking, groundY, facing, "walk", dt)
                        : gait.Update(startle.command, startle.travel, size, false, walking, groundY, facing, "walk", dt, default(GoatLeap));
                    Trace.Item7 = step.Cycles;
                }
                else if (RouteDistance(sample, site, groundY) is double route)
                {
                    // Idle goats fall back to the cached idle command.
                    string command = (string)motion?["id"] ?? IdleCommand(currentIndex);
                    string gaitName = (string)motion?["gait"] ?? "walk";
                    GoatGaitPhase.Step step = lying > 0f
                        ? gait.Rest(lying, command, route, size, blocked, walking, groundY, facing, gaitName, dt)
                        : gait.Update(command, route, size, blocked, walking, groundY, facing, gaitName, dt, leap);
                    Trace.Item7 = step.Cycles;
                }

                if (shown && highlight != null)
                {
                    highlight.transform.rotation = SiteFrame.YawToUnity(facing);
                }

                string motionId = (string)motion?["id"];
                // Reports against the motion id, or the last command id when no motion id is
                // present.
                string commandId = string.IsNullOrEmpty(motionId) ? (string)State["lastCommandId"] : motionId;
                bool stopped = (string)State["motionStopReason"] == "blocked";
                // Runs on every frame these conditions hold: blocked means a fence or a blocked
                // stop reason, otherwise the sample is complete.
                if (blocked || sample.Done || stopped)
                {
                    Report(commandId, blocked || stopped ? "blocked" : "complete", sample.Hop, submit);
                }

                string status = (string)State["lastCommandStatus"];
                // The record's own finished status is passed on as well, with its hop number, or 0
                // when it has none.
                if (status == "complete" || status == "blocked")
                {
                    Report((string)State["lastCommandId"], status, ((int?)State["lastCommandHop"]).GetValueOrDefault(), submit);
                }
            }

            private double? RouteDistance(GoatMotion.Sample movement, SiteData site, Func<float, float, float> groundY)
            {
                using (PerfMarkers.GoatRoute.Auto())
                {
                    // When CheckCovers is also set, the cached result is compared with a fresh
                    // uncached one and any difference is counted.
                    double? distance = GoatMotion.RouteDistance(State, movement, site.CellsByIndex, groundY, KeepRouteLengths ? routeLengths : null, DrawnGround.Circle);
                    if (WorldView.CheckCovers && KeepRouteLengths)
                    {
                        WorldView.RouteChecks++;
                        if (!Nullable.Equals(distance, GoatMotion.RouteDistance(State, movement, site.CellsByIndex, groundY)))
                        {
                            WorldView.RouteMismatches++;
                        }
                    }
                    return distance;
                }
            }

            /// <summary>
            /// The first call copies every material outside the highlight and turns shadows off.
            /// Each call then sets _Coverage on the copies to the original value × opacity, so 1 at
            /// opacity 0.25 becomes 0.25.
            /// </summary>
            private void SetDeathOpacity(float opacity)
            {
                if (deathFade == null)
                {
                    deathFade = new List<(Renderer, Material[], Material[], ShadowCastingMode)>();
                    foreach (Renderer renderer in Root.GetComponentsInChildren<Renderer>(true))
                    {
                        if (highlight != null && renderer.transform.IsChildOf(highlight.transform))
                        {
                            continue;
                        }

                        Material[] shared = renderer.sharedMaterials;
                        Material[] fading = shared
                            .Select(m => m == null ? null : new Material(m) { name = m.name + " (fading)" })
                            .ToArray();
                        deathFade.Add((renderer, shared, fading, renderer.shadowCastingMode));
                        renderer.sharedMaterials = fading;
                        renderer.shadowCastingMode = ShadowCastingMode.Off;
                    }
                }

                foreach (var (_, shared, fading, _) in deathFade)
                {
                    for (int i = 0; i < fading.Length; i++)
                    {
                        if (fading[i] != null && fading[i].HasProperty("_Coverage"))
                        {
                            fading[i].SetFloat("_Coverage", shared[i].GetFloat("_Coverage") * opacity);
                        }
                    }
                }

                // Opacity 0 deactivates the root; any positive opacity activates it again.
                if (Root.activeSelf != (opacity > 0f))
                {
                    Root.SetActive(opacity > 0f);
                }
            }
        }
    }
}
