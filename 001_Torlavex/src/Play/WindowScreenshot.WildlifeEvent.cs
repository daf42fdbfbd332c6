  /*
   * Runs one scripted capture of a site's wildlife event, or of that event's hint sign, and ends
   * the run through Finish with exit code 0, 2 or 3. EventCapture first waits for a connected site.
   * It then pins the hour, picks the framing from launch arguments or per-kind defaults, and
   * points the camera. It can trigger the event through the Hud or force its hint before it starts
   * recording. Each frame after that is written as a numbered JPEG while a log collects event
   * state, sounds and view positions. The loop ends when the play or sign ends, the asked length
   * runs out or a real-time cap passes. The framing fields (focus, distance, lift, pitch, yaw,
   * framed) are shared with PointAt, FrameAim and LogView, so they are set before those calls.
   */
  using System.Collections;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using Torlavex.Live;
  using static Torlavex.Live.Wildlife;
  using Torlavex.Net;
  using Torlavex.UI;
  using Torlavex.World;
  using UnityEngine;
  using UnityEngine.Rendering;
  
  namespace Torlavex.Play
  {
      /// <summary>
      /// -windowEvent blues|pueo|nene [folder]: frames the site's wildlife event of that kind and writes its frames and
      /// a log to the folder's "event" directory.
      ///
      /// -windowEventHint shows the event's hint sign instead. -windowEventForce triggers the event the way the
      /// interface does.
      ///
      /// -windowEventHour, -windowEventSeconds, -windowEventDistance, -windowEventLift, -windowEventPitch and
      /// -windowEventYaw set the hour, the length and the framing. -captureFocus and -keepInterface work as in the
      /// shadow tests.
      /// </summary>
      public sealed partial class WindowScreenshot : MonoBehaviour
      {

          /// <summary>
          /// Writes into folder/event, which is created if it does not exist yet. Code 2 means the
          /// capture could not be set up, and code 3 means it ran but nothing started. Any which
          /// other than "pueo" or "nene" is treated as the blues.
          /// </summary>
          IEnumerator EventCapture(string folder, string which)
          {
              var eventOut = System.IO.Path.Combine(folder, "event");
              System.IO.Directory.CreateDirectory(eventOut);
              var bootstrap = GetComponent<SiteBootstrap>();
              var log = new List<string>();
              // The framing, the log and the finish, as EventShots holds them.
              var shots = new EventShots { log = log, output = eventOut, bootstrap = bootstrap };
              // The two switches are checked before any waiting, so a wrong command line ends at
              // once with code 2.
              if (LaunchArguments.Has("-windowEventHint") && LaunchArguments.Has("-windowEventForce"))
              {
                  shots.Finish(2, "-windowEventHint and -windowEventForce do not go together: -windowEventForce plays the event, -windowEventHint shows its hint sign; pass one");
                  yield break;
              }
  
              // Wait up to two minutes for the site's wildlife events, its camera and a connected session.
              float givenUp = Time.realtimeSinceStartup + 120f;
  
              while (Time.realtimeSinceStartup < givenUp
                     && (bootstrap?.Living?.Events == null || bootstrap.CameraController == null
                         || !(bootstrap.GetComponent<SiteController>()?.Session is { Connected: true })))
                  yield return null;
  
              // Only the events are checked once the wait ends, whether it ended by readiness or
              // by the two-minute limit.
              var events = bootstrap?.Living?.Events;
              if (events == null)
              {
                  shots.Finish(2, "no connected site with wildlife events");
                  yield break;
              }
  
              // For example, "nene" gives nene=true and blues=false, "pueo" gives both false, and
              // "blues" or an unknown word gives blues=true.
              bool nene = which == "nene", blues = which != "pueo" && !nene;
              shots.nene = nene;
              shots.blues = blues;
              bool hint = LaunchArguments.Has("-windowEventHint");
              if (hint && nene)
              {
                  shots.Finish(2, "the nēnē has no hint sign yet");
                  yield break;
              }
  
              // The kinds map as follows: blues to BlueSwarm, nene to Goslings, and everything
              // else to SkyDance, the pueo. The first event of that kind on the site is watched.
              var watched = events.Events.FirstOrDefault(e => e.Kind == (blues ? WildlifeEvents.Kind.BlueSwarm : nene ? WildlifeEvents.Kind.Goslings : WildlifeEvents.Kind.SkyDance));
              if (watched == null)
              {
                  shots.Finish(2, "this site has no " + which + " event");
                  yield break;
              }
  
              // The hour: -windowEventHour, else mid-morning for the blues and the nēnē, else the pueo's dusk.
              float hour = float.TryParse(Argument("-windowEventHour"), NumberStyles.Float, CultureInfo.InvariantCulture, out float hourValue)
                  ? hourValue : (blues || nene ? 10.5f : DuskHour());
  
              // Turning advanceTime off keeps the pinned hour from drifting during the capture.
              // Apply makes the new hour take effect before the camera settles.
              var lighting = bootstrap.Lighting;
              if (lighting is not null)
              {
                  lighting.advanceTime = false;
                  lighting.hour = hour;
                  lighting.Apply();
              }
  
              var split = Argument("-captureFocus")?.Split(',');
              // The focus is taken only when -captureFocus has exactly two comma-separated numbers
              // that parse in invariant culture. Anything else falls back to the built-in default
              // point.
              shots.focus = split is { Length: 2 } && float.TryParse(split[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float focusX) && float.TryParse(split[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float focusY)
                  ? new Vector2(focusX, focusY) : new Vector2(36.5f, 11.7f);
              // Despite its name, frames holds seconds of capture. The defaults are 40 s for the
              // blues' hint, 20 s for the pueo's hint, 70 s for the blues, 80 s for the nēnē and
              // 55 s for the pueo.
              float frames = float.TryParse(Argument("-windowEventSeconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out float secondsValue)
                  ? secondsValue : hint ? (blues ? 40f : 20f) : blues ? 70f : nene ? 80f : 55f;
              shots.distance = float.TryParse(Argument("-windowEventDistance"), NumberStyles.Float, CultureInfo.InvariantCulture, out float distanceValue)
                  ? distanceValue : blues ? 6.6f : nene ? 11f : 70f;
              bool force = LaunchArguments.Has("-windowEventForce");
  
              // The focus is a site-plane pair. Its ground height is looked up there, so the aim
              // sits on the ground before lift raises it.
              Vector3 aim = SiteFrame.ToUnity(shots.focus.x, bootstrap.GroundY(shots.focus.x, shots.focus.y), shots.focus.y);
              shots.lift = ParseFloat(Argument("-windowEventLift"), blues ? 3f : nene ? 0.3f : 0f);
  
              shots.pitch = ParseFloat(Argument("-windowEventPitch"), blues ? 0.15f : nene ? 0.2f : 0.12f);
              // yawAsked records whether the yaw was given explicitly. Later, a forced nēnē family
              // uses its own heading only when no yaw was asked.
              shots.yawAsked = Argument("-windowEventYaw") != null;
              shots.yaw = ParseFloat(Argument("-windowEventYaw"), 0.6f);
              shots.keepInterface = LaunchArguments.Has("-keepInterface");
              string seenSubject = nene ? "the nēnē family" : blues ? (hint ? "the sign's blue" : "the blues") : "the pueo";
              // For the nēnē, the subject is checked at three eye heights above each drawn bird.
              // The other kinds use ShotRecord.PointOnly.
              IReadOnlyList<float> eyesHeights = nene ? new[] { 0f, 0.3f, 0.6f } : ShotRecord.PointOnly;
              shots.framed = aim + Vector3.up * shots.lift;
              shots.framedWhat = "the focus";
              // The camera is pointed here, and the 6 s real-time wait below gives the site time
              // to settle before FrameAim refines the view.
              shots.FrameToward(shots.yaw);
              // Stop runs only when the event is not forced, and it is given the site's creatures.
              events.Forget();
              if (!force) events.Stop(bootstrap.Living.Creatures);
  
              yield return new WaitForSecondsRealtime(6f);
  
              // When the framing turns the camera, wait three frames and then up to 10 s for the near ground at the new heading.
              float yawBefore = shots.yaw;
              // FrameAim may change yaw. The new heading is compared with the old one in degrees,
              // so a turn of more than 1° waits for the near ground at the new stand.
              shots.Aim(shots.framed, shots.yaw, shots.framedWhat);
              if (Mathf.Abs(Mathf.DeltaAngle(shots.yaw * Mathf.Rad2Deg, yawBefore * Mathf.Rad2Deg)) > 1f)
              {
                  float gaveGround = Time.realtimeSinceStartup;
                  // Three frames pass first, and only then is NearGround.Settled polled. That way
                  // the turn has reached the ground streaming before it is trusted, and the 10 s
                  // limit keeps the wait bounded.
                  for (int passes = 0; passes < 3; passes++)
                      yield return null;
                  while (!NearGround.Settled && Time.realtimeSinceStartup - gaveGround < 10f)
                      yield return null;
                  log.Add($"aim: waited {Time.realtimeSinceStartup - gaveGround:0.0} s for the near ground at the new stand{(NearGround.Settled ? "" : ", which had not settled after 10 s")}");
              }
  
              // Without lighting, daylight counts as 1 for the phase in the log line.
              float daylight = bootstrap.Lighting != null ? bootstrap.Lighting.Daylight : 1f;
              // The logged hex is the site cell nearest the focus.
              var site = bootstrap.Site.cells.OrderBy(shots.FocusDistanceSq).First();
              log.Add($"site {bootstrap.Site.siteId}, event {watched.Id}, {(hint ? "its hint sign, the hint state forced" : force ? "forced (Dev › Gameplay › Trigger event…)" : "on its own")}, "
                  + $"focus {shots.focus.x:0.0},{shots.focus.y:0.0} (hex {site.index}), distance {shots.distance:0} m, hour {hour:0.00}, phase {FirstArrivals.Phase(daylight, hour)}, "
                  + $"wind {SiteWind.Current} (pinned {SiteWind.Pinned?.ToString("0.00") ?? "no"}), "
                  + $"window {Screen.width}x{Screen.height}, tier {QualityTier.Current}, quality {QualitySettings.names[QualitySettings.GetQualityLevel()]}");
              shots.LogCamera();
              log.Add($"event state at the focus: {events.EvaluateAt(watched.Id, site.index)} (0 none, 1 hint, 2 ready); enclosed hexes {events.EnclosedCount} in {events.EnclosureMs:0.00} ms");
  
              // Force: trigger the event the way the interface does and frame its spot (for the nēnē, the family's grass).
              // Hint: force the watched event's hint sign.
              if (force)
              {
                  // Forcing goes through the Hud's TriggerEvent, the same path the interface uses.
                  // Without a Hud, the run ends with code 2.
                  var home = FindAnyObjectByType<Hud>();
                  if (home == null)
                  {
                      shots.Finish(2, "no interface to press Trigger event… in");
                      yield break;
                  }
                  home.TriggerEvent(watched.Id);
                  // If Playing is still null after the trigger, no reframing happens and the
                  // capture keeps the focus framing.
                  var flown = events.Playing;
                  if (flown != null)
                  {
                      bool family = flown.Kind == WildlifeEvents.Kind.Goslings;
                      Vector3 spot = family ? flown.Family.graze : flown.Spot;
                      // Without -windowEventYaw the family is seen along its way from the shelter to the grass.
                      float subjectYaw = shots.yaw;
                      // This heading points from the shelter to the grass. For example, shelter
                      // (0,0) and grass (3,4) give dx=3 and dy=4, so the yaw is Atan2(-4, 3) ≈
                      // -0.93 rad. Pairs less than 0.1 apart keep the current yaw.
                      if (family && !shots.yawAsked)
                      {
                          var steps = SiteFrame.FromUnity(flown.Family.shelter);
                          var grazeSteps = SiteFrame.FromUnity(flown.Family.graze);
                          float dx = grazeSteps.Item1 - steps.Item1, dy = grazeSteps.Item2 - steps.Item2;
                          if (dx * dx + dy * dy > 0.01f)
                              subjectYaw = Mathf.Atan2(-dy, dx);
                      }
                      shots.Aim(spot + Vector3.up * shots.lift, subjectYaw, family ? "the family's grass after Trigger event…" : "the event's spot after Trigger event…");
                      shots.LogCamera();
                  }
              }
              if (hint)
              {
                  // ForceHint returns a reason when it refuses, and that reason becomes the exit
                  // message with code 2. The same forcing is later called with null before
                  // finishing.
                  string refused = events.ForceHint(watched.Id);
                  if (refused != null)
                  {
                      shots.Finish(2, refused);
                      yield break;
                  }
              }
  
              // With captureFramerate set, game time steps by a fixed amount per rendered frame,
              // however long the JPEG writes take in real time.
              Time.captureFramerate = StepsBefore;
              int recorded = 0;
              float? firstCircle = null;
              int signsBefore = watched.Signs;
              float? firstAppearance = null;
              double slowestCheck = 0;
              int runAtStart = events.Evaluations;
              shots.frameTimes = new List<float>();
              float lastTick = Time.realtimeSinceStartup;
              int sounds = 0;
              string missReported = null;
              // For example, a 70 s capture is cut off after 560 real seconds.
              float givenUpReal = Time.realtimeSinceStartup + frames * 8f; // in case the play never starts (the land never ready, the time a hint case misses)
              var seenCamera = Camera.main;
  
              var groundListen = new NeneGround((x, z) => bootstrap.GroundY(x, z));
              var hidden = shots.keepInterface ? null : new ShotRecord.InterfaceHidden();
              log.Add(shots.keepInterface ? "the frames keep the interface (-keepInterface)" : "the frames hide the interface (-keepInterface keeps it)");
              List<Vector3> drawn = new List<Vector3>();
              float now = 0f;
              // now moves by LoudnessWindow per recorded frame, so the length counts recorded
              // frames and not wall time.
              while (now < frames && Time.realtimeSinceStartup < givenUpReal)
              {
                  // WaitForEndOfFrame lets the shot be taken after the frame has been rendered.
                  yield return new WaitForEndOfFrame();
  
                  float took = Time.realtimeSinceStartup;
                  // The real milliseconds between shots include the JPEG encode and write, and
                  // they feed the median and p95 in the summary.
                  shots.frameTimes.Add((took - lastTick) * 1000f);
                  lastTick = took;
                  drawn.Clear();
                  foreach (var creature in events.EventPoses) drawn.Add(creature.position);
                  // When any event creature is drawn, their positions become the subject.
                  // Otherwise, the framed point alone stands in, and the label says that none were
                  // drawn.
                  if (drawn.Count > 0) ShotRecord.SetSubject($"{seenSubject} ({drawn.Count} drawn)", drawn, shots.distance, null, shots.keepInterface, eyesHeights, shots.framed);
                  else { var at = SiteFrame.FromUnity(shots.framed); ShotRecord.SetSubject($"{shots.framedWhat} at {at.Item1:0.0},{at.Item2:0.0} ({seenSubject}: none drawn)", new[] { shots.framed }, shots.distance, null, shots.keepInterface, ShotRecord.PointOnly, shots.framed); }
                  var shot = CanvasShot();
                  // Files are named frame-0000.jpg, frame-0001.jpg and so on at JPEG quality 88.
                  // The texture is destroyed right after so that frames do not pile up in memory.
                  System.IO.File.WriteAllBytes(System.IO.Path.Combine(eventOut, $"frame-{recorded:0000}.jpg"), shot.EncodeToJPG(88));
                  Destroy(shot);
                  slowestCheck = System.Math.Max(slowestCheck, events.CheckMs);
                  if (nene) groundListen.Add(events.EventPoses, recorded, now, log);
                  // missReported holds the last reason logged, so a repeated miss is logged once
                  // until the reason changes. Event misses and sign misses share this one field.
                  if (events.LastMiss != null && events.LastMiss != missReported) log.Add($"frame {recorded} ({now:0.00} s): no event: {(missReported = events.LastMiss)}");
                  if (hint && events.LastSignMiss != null && events.LastSignMiss != missReported) log.Add($"frame {recorded} ({now:0.00} s): no sign: {(missReported = events.LastSignMiss)}");
                  // sounds carries over between frames, so each entry of events.Sounds is logged
                  // exactly once, on the frame it first appears.
                  for (; sounds < events.Sounds.Count; sounds++)
                  {
                      var (clip, at, ofHex) = events.Sounds[sounds];
                      log.Add($"frame {recorded} ({now:0.00} s): sound {clip} from {at} ({Vector3.Distance(at, seenCamera.transform.position):0.0} m from the camera); last sound {Ambience.Current?.Last.clip}");
                  }
                  if (hint)
                  {
                      // The sign counts as started on the first frame that the watched event's
                      // Signs count rises above its value before the loop.
                      if (firstCircle == null && watched.Signs > signsBefore)
                      {
                          firstCircle = now;
                          var sign = events.Sign;
                          if (sign != null)
                          {
                              // When the sign has a spot, the view is reframed on its crown, and
                              // the reframed view is logged.
                              ShotRecord.RecordSaved();
                              shots.Aim(sign.Spot, shots.yaw, "the sign's crown");
                              shots.LogCamera();
                              log.Add($"frame {recorded} ({now:0.00} s): the sign starts in area {sign.Area ?? "-"}: one blue round a crown at {sign.Spot}, loops of {sign.Circle.radius:0.00} m radius, "
                                  + $"{EventFlight.CircleLoopSeconds(sign.Circle):0.0} s each, {EventFlight.CircleLength(sign.Circle):0.0} s in all");
                          }
                          else log.Add($"frame {recorded} ({now:0.00} s): the sign starts: the pueo's call");
                      }
                      if (events.SignBlue is { } signBlueAt)
                      {
                          // The sign's blue position is logged every tenth frame, with its y
                          // flipped so that it reads from the top left.
                          if (recorded % 10 == 0)
                          {
                              var viewed = seenCamera.WorldToViewportPoint(signBlueAt);
                              log.Add($"frame {recorded} ({now:0.00} s): the sign's blue at view {viewed.x:0.000},{1f - viewed.y:0.000} from the top left, {Vector3.Distance(signBlueAt, seenCamera.transform.position):0.0} m from the camera; {bootstrap.Living.Creatures.EventCreatureCount} event creatures drawn");
                          }
                      }
                      // A blues sign ends as soon as no sign remains. A pueo sign must also be
                      // more than 5 s past its start, so a start at 3.0 s cannot end before 8.0 s.
                      if (firstCircle is { } started && events.Sign == null && (blues || now > started + 5f))
                      {
                          log.Add($"frame {recorded} ({now:0.00} s): the sign ended");
                          // recorded is raised here because the break skips the increment at the
                          // bottom of the loop, and the frame just written must still be counted.
                          recorded++;
                          break;
                      }
                  }
                  else
                  {
                      var playing = events.Playing;
                      if (playing != null)
                      {
                          // The start is logged once, with where the spot falls in the view and
                          // the kind's size figures.
                          if (firstAppearance == null)
                          {
                              firstAppearance = now;
                              var onSeen = seenCamera.WorldToViewportPoint(playing.Spot);
                              log.Add($"frame {recorded} ({now:0.00} s): {playing.Event.Id} starts in area {playing.Area ?? "-"} at {playing.Spot}, at view {onSeen.x:0.000},{1f - onSeen.y:0.000} from the top left, "
                                  + (playing.Kind == WildlifeEvents.Kind.BlueSwarm ? $"{playing.Swarm.Count} blues over a crown radius of {playing.Swarm.radius:0.0} m" : playing.Kind == WildlifeEvents.Kind.SkyDance ? "two pueo" : playing.Kind == WildlifeEvents.Kind.Goslings ? $"a nēnē pair and {playing.Family.goslings} goslings from a crown of {playing.Family.crown:0.0} m to grass {Vector3.Distance(playing.Family.shelter, playing.Family.graze):0.0} m out" : $"kind {playing.Kind}"));
                          }
                          // The creature count, the pueo's visibility and the beds' dip are logged
                          // every 40th frame while the event plays.
                          if (recorded % 40 == 0) log.Add($"frame {recorded} ({now:0.00} s): {bootstrap.Living.Creatures.EventCreatureCount} event creatures drawn; site pueo {(bootstrap.Living.Creatures.OwlVisible ? "shown" : "hidden")}; beds' dip {Ambience.Current?.DipNow ?? 1f:0.00}");
                      }
                      // The play counts as ended only after it was seen to start. For the nēnē,
                      // the family must also be gone, so goslings still walking keep the capture
                      // going.
                      if (firstAppearance != null && events.Playing == null && (!nene || events.Family == null))
                      {
                          log.Add($"frame {recorded} ({now:0.00} s): the event ended");
                          recorded++;
                          break;
                      }
                  }
                  recorded++;
                  now += LoudnessWindow;
              }
  
              // The subject is cleared and the interface restored before the summary, after the
              // loop ends for any reason.
              ShotRecord.ClearSubject();
              hidden?.Dispose();
              // frameTimes is sorted here, before the percentile reads in the summary line below.
              shots.frameTimes.Sort();
              log.Add($"frames: {recorded}; area runs during the capture: {events.Evaluations - runAtStart}; slowest check {slowestCheck:0.000} ms "
                  + $"(plant index {events.SlowestIndexMs:0.000}, area run {events.SlowestRunMs:0.000} of which next stage times {events.SlowestNextMs:0.000}, plan {events.SlowestPlanMs:0.000}); slowest event frame {events.SlowestFrameMs:0.000} ms; "
                  + $"since the load: slowest check frame {events.SlowestCheckMs:0.000} ms, slowest area-run frame {events.SlowestSliceMs:0.000} ms (slice {events.SliceMs:0.0} ms), "
                  + $"a run over at most {events.MostRunFrames} frames; effect sounds left out {Ambience.Current?.EffectsLeftOut ?? 0}; "
                  + $"frame time (real, with the JPEG writes) median {shots.FrameTimeAt(0.5f):0.0} ms, p95 {shots.FrameTimeAt(0.95f):0.0} ms; plays {watched.Plays}");
              // The nēnē ground record is summarised once, after every frame has been added to it.
              if (nene) log.Add(groundListen.Summary());
  
              if (hint)
              {
                  // The null call pairs with ForceHint(watched.Id) before the loop. A run with no
                  // sign ends with code 3.
                  events.ForceHint(null);
                  shots.Finish(firstCircle == null ? 3 : 0, firstCircle == null
                      ? "no hint sign showed (is it the event's phase and weather?)"
                      : "done");
                  yield break;
              }
              // A run in which no play was ever seen ends with code 3, and otherwise with 0.
              shots.Finish(firstAppearance == null ? 3 : 0, firstAppearance == null
                  ? "no event started (is the land ready at the focus and in view?)"
                  : "done");
          }
      }
  }
