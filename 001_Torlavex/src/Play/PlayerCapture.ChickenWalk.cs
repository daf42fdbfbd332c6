/*
 * Walks one hen of the flock through six scripted sequences in front of the camera, saving a shot
 * every few pose updates and logging how her feet, head, beak and body behave. It picks a hen and
 * finds a flat place through CapturePlace.Find. It then hides the flock and builds a separate
 * ChickenVisual for the capture. RunChickenSequence turns each list of timed acts into a track
 * that is played one entry per 1/60 s update. Each track is settled, played and measured, and the
 * camera trails the hen between saved frames. A finally block removes the capture hen and restores
 * the flock, the field of view and the shot record once the sequences end or one of them throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// Player's UI and debug capture modes.
    /// </summary>
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        /// <summary>
        /// Walk one hen of the flock past the lens: stand, walk, run, peck, scratch and look around, one sequence after another.
        /// The pose updates 60 times a second and a shot is saved at the rate given by -chickenFps. Every frame logs her speed,
        /// toe lift, standing-foot slip, head hold and crouch, and every sequence ends with its extremes and its speeds.
        /// </summary>
        private IEnumerator CaptureChickenWalk(Camera camera, Action<string> save)
        {
            SiteAnimals chicken = bootstrap.Animals;
            // The capture stops before anything is changed when the site has no animals component,
            // no flock or an empty flock.
            if (chicken == null || chicken.Flock == null || chicken.Flock.Count == 0)
            {
                Debug.LogError("Capture: -captureDog chickenwalk needs the chickens: Pacific Flight with its ambientAnimals site override.");
                yield break;
            }
            ModelLibrary.AnimalModel henModel = ModelLibrary.Load().Animal("pf-chicken") ?? throw new InvalidOperationException("The model library has no 'pf-chicken'. Run unity/tools/gb.sh setup.");
            Func<float, float, float> ground = DrawnGround.Standing(bootstrap.GroundY);

            // A red-brown hen if the flock has one, else any hen, else the second bird.
            int identity = -1;
            // Both searches stop at the first match because their loop condition checks identity <
            // 0, so the second search runs only when the first found nothing.
            for (int index = 0; index < chicken.Flock.Count && identity < 0; index++)
            {
                if (chicken.Flock.Look(index).Body == "Hen" && chicken.Flock.Look(index).Name == "red-brown")
                {
                    identity = index;
                }
            }
            for (int index = 0; index < chicken.Flock.Count && identity < 0; index++)
            {
                if (chicken.Flock.Look(index).Body == "Hen")
                {
                    identity = index;
                }
            }
            if (identity < 0)
            {
                // With a one-bird flock this gives index 0; otherwise it gives index 1.
                identity = Math.Min(1, chicken.Flock.Count - 1);
            }
            ChickenLook look = chicken.Flock.Look(identity);

            float[] heights = { 0.12f, 0.25f };
            // 0.42 m/s for 2.6 s gives 1.092 m, the distance of the side walk; the views and start
            // points below are offset by this value so the walk is framed around the place.
            float walkDistance = 0.42f * 2.6f;
            CapturePlace.Found place = null;
            // Find yields while it searches and reports through the callback, so place stays null
            // when no spot fits and the capture ends.
            yield return CapturePlace.Find(bootstrap, new CapturePlace.Subject
            {
                Name = "the hen's films",
                Behind = 4.2f,
                Ahead = 2f,
                Heights = heights,
                Clearance = 1f,
                MaxRise = 0.1f,
            }, new[]
            {
                new CapturePlace.View("walk-side",  1.6f,  0f,   0.26f),
                new CapturePlace.View("walk-front", 0.15f, 1.6f, 0.26f),
                new CapturePlace.View("peck",       0.9f,  0f,   0.24f),
                new CapturePlace.View("scratch",    0.9f,  0f,   0.2f),
                new CapturePlace.View("run",        2f,    0f,   0.25f),
                new CapturePlace.View("look",       1f,    0f,   0.22f),
            },
            new Vector2(1f, 0f), found => place = found, null);
            if (place == null) yield break;

            // The flock steps aside while the capture's own hen is posed.
            List<ChickenVisual> hens = chicken.Chickens.Where(c => c.Root.activeSelf).ToList();
            foreach (ChickenVisual other in hens)
            {
                other.Root.SetActive(false);
            }
            ChickenVisual hen = new ChickenVisual(henModel, chicken.transform, ground, identity, look, false);
            // The hen must exist before this call because FindPart searches the hen's hierarchy,
            // including inactive parts.
            Transform head = FindPart("head");
            Vector2 spot = place.Place;
            // The previous field of view is kept here so the finally block can restore it.
            float fieldOfView = camera.fieldOfView;
            camera.fieldOfView = 30f;
            Debug.Log(string.Format(CultureInfo.InvariantCulture, "Capture: chickenwalk: hen {0} ({1}, size {2:0.00}) on flat ground at ({3:0.0}, {4:0.0}).", identity, look.Name, look.Size, spot.x, spot.y));

            string fps = LaunchArguments.Value("-chickenFps");
            int hertz = fps == null ? 15 : int.TryParse(fps, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : 0;
            if (hertz != 15 && hertz != 20 && hertz != 30 && hertz != 60)
            {
                Debug.LogError(string.Format("Capture: -chickenFps {0}: give 15, 20, 30 or 60 (frames saved a second; the pose updates 60 times a second).", fps));
                PutBack();
                yield break;
            }
            // Every allowed rate divides 60, so step is a whole number of updates per saved frame:
            // 15 gives 4, 20 gives 3, 30 gives 2 and 60 gives 1.
            int step = 60 / hertz;
            Vector2 east = place.Heading;
            // side is the sideways direction turned into Unity space with no height, and the
            // camera offsets below move the lens off the hen's path along it.
            Vector2 north = CapturePlace.RightOf(east);
            Vector3 side = SiteFrame.ToUnity(north.x, 0f, north.y);
            float walkTime = 2.6f;
            (string move, List<ChickenState> track, Func<Vector3, Vector3> frameFrom, Func<Vector3, Vector3> frameTo)[] sequences =
            {
                ("walk-side", Perimeter(spot - east * walkDistance * 0.5f, east, new[]
                    {
                        (0.6f, HenAct.Stand, 0f, 0f, 0f),
                        (walkTime, HenAct.Walk, 0.42f, 0f, 0f),
                        (1f, HenAct.Stand, 0f, 0f, 0f),
                    }),
                    hen3 => hen3 + side * 1.6f + Vector3.up * 0.26f,
                    hen3 => hen3 + Vector3.up * 0.18f),
                ("walk-front", Perimeter(spot - east * (walkDistance + 0.9f), east, new[]
                    {
                        (0.5f, HenAct.Stand, 0f, 0f, 0f),
                        (2.4f, HenAct.Walk, 0.42f, 0f, 0f),
                        (0.6f, HenAct.Stand, 0f, 0f, 0f),
                        (1.4f, HenAct.Stand, 0f, 0f, 80f),
                    }),
                    hen3 => hen3 + SiteFrame.ToUnity(east.x, 0f, east.y) * 1.6f + side * 0.15f + Vector3.up * 0.26f,
                    hen3 => hen3 + Vector3.up * 0.2f),
                ("peck", Perimeter(spot, east, new[]
                    {
                        (0.4f, HenAct.Stand, 0f, 0f, 0f),
                        (2.4f, HenAct.Peck, 0f, 0f, 0f),
                        (1.6f, HenAct.PeckLow, 0f, 0f, 55f),
                    }),
                    hen3 => hen3 + side * 0.9f + Vector3.up * 0.24f,
                    hen3 => hen3 + side * 0.05f + Vector3.up * 0.1f),
                ("scratch", Perimeter(spot, east, new[]
                    {
                        (0.4f, HenAct.Stand, 0f, 0f, 0f),
                        (5.2f, HenAct.Scratch, 0f, 0f, 0f),
                        (0.5f, HenAct.Stand, 0f, 0f, 0f),
                    }),
                    hen3 => hen3 + side * 0.9f + Vector3.up * 0.2f,
                    hen3 => hen3 + side * 0.05f + Vector3.up * 0.08f),
                ("run", Perimeter(spot - east * 4f, east, new[]
                    {
                        (0.6f, HenAct.Walk, 0.42f, 0f, 0f),
                        (1.4f, HenAct.Run, 3.2f, 0f, 0f),
                        (0.5f, HenAct.Run, 0.42f, 0f, 0f),
                        (AdoptedChaseFit, HenAct.Walk, 0.42f, 0f, 0f),
                    }),
                    hen3 => hen3 + side * 2f + Vector3.up * 0.25f,
                    hen3 => hen3 + Vector3.up * 0.2f),
                ("look", Perimeter(spot, east, new[]
                    {
                        (2.4f, HenAct.Stand, 0f, 0f, 0f),
                        (2.4f, HenAct.Alert, 0f, 0f, 0f),
                    }),
                    hen3 => hen3 + side * 1f + Vector3.up * 0.22f,
                    hen3 => hen3 + side * 0.05f + Vector3.up * 0.15f),
            };
            // The value is a comma list with empty entries dropped, and an empty list means every
            // sequence runs.
            string[] onlies = (LaunchArguments.Value("-chickenOnly") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            // Every requested name is checked before any sequence plays, so a single wrong name
            // stops the capture with no shots saved.
            foreach (string asked in onlies)
            {
                if (sequences.All(pose => pose.move != asked))
                {
                    Debug.LogError("Capture: -chickenOnly " + asked + ": no such sequence; the sequences are " + string.Join(", ", sequences.Select(pose => pose.move)) + ".");
                    PutBack();
                    yield break;
                }
            }

            try
            {
                for (int line = 0; line < sequences.Length; line++)
                {
                    (string move, List<ChickenState> track, Func<Vector3, Vector3> frameFrom, Func<Vector3, Vector3> frameTo) = sequences[line];
                    // Filtering happens here rather than in the array, so every track has been
                    // built even when it is skipped.
                    if (onlies.Length != 0 && !onlies.Contains(move)) continue;

                    // A second on the first state so every sequence starts settled.
                    for (int settle = 0; settle < 60; settle++)
                    {
                        hen.Update(track[0], 1f / 60f, null, 0f);
                    }
                    // These baselines come from the settled pose: standingToe is each toe's
                    // resting height above ground, and tips, wasStanding, headPosition and
                    // headHeld feed the first update's comparisons.
                    float[] standingToe = { hen.StandingToeHeight(0), hen.StandingToeHeight(1) };
                    Vector3[] tips = { hen.ToeTip(0), hen.ToeTip(1) };
                    bool[] wasStanding = { hen.Standing(0), hen.Standing(1) };
                    Vector3 headPosition = head.position;
                    bool headHeld = hen.HeadHolding;
                    HenRamp[] ramps =
                    {
                        new HenRamp("head in space", "m/s"),
                        new HenRamp("head turn against the body", "°/s"),
                        new HenRamp("body turn", "°/s"),
                    };
                    Quaternion bodyRotation = hen.Root.transform.rotation;
                    // The head turn is kept relative to the body, so the second ramp measures only
                    // head motion against the body and not the body's own turning.
                    Quaternion headTurn = Quaternion.Inverse(bodyRotation) * head.rotation;
                    Vector3 cameraPos = Vector3.zero;
                    float highestSwing = 0f;
                    float largestSlip = 0f;
                    float largestMiss = 0f;
                    float largestDrift = 0f;
                    float lowestBeak = float.PositiveInfinity;
                    float deepestCrouch = 0f;
                    // Whole saved frames only: at step 4, a 250-entry track gives 62 frames, and
                    // the last 2 updates are never played.
                    int draws = track.Count / step;
                    for (int draw = 0; draw < draws; draw++)
                    {
                        float slip = 0f;
                        float drift = 0f;
                        Vector3 headStart = head.position;
                        int holding = 0;
                        for (int at = 0; at < step; at++)
                        {
                            ChickenState state = track[draw * step + at];
                            hen.Update(state, 1f / 60f, null, 0f);
                            for (int foot = 0; foot < 2; foot++)
                            {
                                Vector3 tip = hen.ToeTip(foot);
                                float lift = AboveGround(tip) - standingToe[foot];
                                bool standing = hen.Standing(foot);
                                // Slip counts only for a foot that was standing in both this
                                // update and the previous one; it is the horizontal movement of
                                // the toe tip over one 1/60 s update.
                                if (standing && wasStanding[foot])
                                {
                                    slip = Mathf.Max(slip, Vector2.Distance(new Vector2(tip.x, tip.z), new Vector2(tips[foot].x, tips[foot].z)));
                                    // The miss is how far a planted toe sits above or below its
                                    // settled standing height, with either sign counted.
                                    largestMiss = Mathf.Max(largestMiss, Mathf.Abs(lift));
                                }
                                if (!standing)
                                {
                                    highestSwing = Mathf.Max(highestSwing, lift);
                                }
                                tips[foot] = tip;
                                wasStanding[foot] = standing;
                            }
                            // Drift is the head's movement over one update and counts only when
                            // the head was holding in both updates; headPosition is reset every
                            // update, so movement does not add up over the frame.
                            if (hen.HeadHolding && headHeld)
                            {
                                drift = Mathf.Max(drift, Vector3.Distance(head.position, headPosition));
                            }
                            if (hen.HeadHolding)
                            {
                                holding++;
                            }
                            headHeld = hen.HeadHolding;
                            Quaternion rotation = hen.Root.transform.rotation;
                            Quaternion turn = Quaternion.Inverse(rotation) * head.rotation;
                            // Each per-update change multiplied by 60 becomes a rate: metres per
                            // update become m/s, and degrees per update become °/s.
                            ramps[0].Add(Vector3.Distance(head.position, headPosition) * 60f);
                            ramps[1].Add(Quaternion.Angle(headTurn, turn) * 60f);
                            ramps[2].Add(Quaternion.Angle(bodyRotation, rotation) * 60f);
                            headTurn = turn;
                            bodyRotation = rotation;
                            headPosition = head.position;
                            lowestBeak = Mathf.Min(lowestBeak, AboveGround(hen.BeakTip));
                            deepestCrouch = Mathf.Max(deepestCrouch, hen.Crouch);
                        }
                        largestSlip = Mathf.Max(largestSlip, slip);
                        largestDrift = Mathf.Max(largestDrift, drift);
                        // The log reports the state of the last update drawn into this frame, at
                        // index (draw + 1) * step - 1.
                        ChickenState last = track[(draw + 1) * step - 1];
                        // The track's planar forward is lifted into Unity space, so the head's
                        // movement over the frame can be split into a forward part and a height
                        // part.
                        Vector3 forward = SiteFrame.ToUnity(last.forward.x, 0f, last.forward.y).normalized;
                        Vector3 moved = head.position - headStart;
                        // Toe heights, slip, head movement, drift, beak and crouch are logged in
                        // centimetres; holding is the number of updates in this frame, out of
                        // step, in which the head was held.
                        Debug.Log(string.Format(CultureInfo.InvariantCulture, "Capture: chickenwalk {0} frame {1:000}: speed {2:0.00} m/s, toes {3:0.0}{4} and {5:0.0}{6} cm above standing, slip {7:0.00} cm, head moved {8:0.0} cm ahead and {9:0.0} cm up (holding {10}/{14}, drift {11:0.00} cm), beak {12:0.0} cm, crouch {13:0.0} cm.",
                            move, draw, last.velocity.magnitude,
                            (AboveGround(hen.ToeTip(0)) - standingToe[0]) * 100f, hen.Standing(0) ? "" : " (up)",
                            (AboveGround(hen.ToeTip(1)) - standingToe[1]) * 100f, hen.Standing(1) ? "" : " (up)",
                            slip * 100f, Vector3.Dot(moved, forward) * 100f, moved.y * 100f, holding, drift * 100f,
                            AboveGround(hen.BeakTip) * 100f, hen.Crouch * 100f, step));
                        Vector3 henPosition = hen.Root.transform.position;
                        Vector3 wanted = frameFrom(henPosition);
                        // The first frame jumps straight to the wanted spot, and later frames move
                        // part of the way there. The factor 1 - 0.5^(step/4) halves the gap every
                        // 4 updates at any save rate: step 4 gives 0.5, and step 1 gives about
                        // 0.16.
                        cameraPos = draw == 0 ? wanted : Vector3.Lerp(cameraPos, wanted, 1f - Mathf.Pow(0.5f, step / 4f));
                        camera.transform.position = cameraPos;
                        camera.transform.LookAt(frameTo(henPosition));
                        // The view is allowed to settle before the shot, and the subject is set
                        // between that and the save so the record describes this frame.
                        yield return SettleView(camera);
                        ShotRecord.SetSubject("the hen (" + move + ")", new[] { hen.Root.transform.position }, null, null, false, heights, null);
                        save(string.Format("chicken-{0}-{1:000}", move, draw));
                        ShotRecord.Record();
                    }
                    // After all frames: the highest swing-toe lift, the largest per-update slip
                    // and standing miss, the largest head drift, the lowest beak and the deepest
                    // crouch of the whole sequence.
                    Debug.Log(string.Format(CultureInfo.InvariantCulture, "Capture: chickenwalk {0}: {1} frames; highest toes in a swing {2:0.0} cm; largest slip of a standing foot {3:0.00} cm in 1/60 s; largest standing-toe miss {4:0.00} cm; largest head drift in a hold {5:0.00} cm in 1/60 s; lowest beak {6:0.0} cm; deepest crouch {7:0.0} cm.",
                        move, draws, highestSwing * 100f, largestSlip * 100f, largestMiss * 100f, largestDrift * 100f, lowestBeak * 100f, deepestCrouch * 100f));
                    Debug.Log("Capture: chickenwalk " + move + " speeds, 60 updates a second: " + string.Join("; ", ramps.Select(ramp => ramp.ToString())) + ".");
                }
            }
            finally
            {
                // This cleanup runs when the loop finishes or throws, putting the scene back and
                // clearing the subject and place left in the shot record.
                PutBack();
                ShotRecord.ClearSubject();
                ShotRecord.SetPlace(null);
            }

            // Removes the capture hen, shows the flock again and restores the field of view; the
            // null check skips flock birds whose objects were destroyed while the capture ran.
            void PutBack()
            {
                hen.Destroy();
                foreach (ChickenVisual other in hens)
                {
                    if (other.Root != null) other.Root.SetActive(true);
                }
                camera.fieldOfView = fieldOfView;
            }

            // Height of a point above the ground directly below it, as given by bootstrap.GroundY
            // at the point's x and z.
            float AboveGround(Vector3 point) => point.y - bootstrap.GroundY(point.x, point.z);

            // Returns the first part of the hen with that exact name, or null when she has none.
            Transform FindPart(string name)
            {
                foreach (Transform part in hen.Root.GetComponentsInChildren<Transform>(true))
                {
                    if (part.name == name) return part;
                }
                return null;
            }
        }
    }
}
