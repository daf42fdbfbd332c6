/*
 * Runs player-side self-test checks, mostly on footstep sounds. SurfaceChecks moves a probe
 * point (foot) over sample spots of each ground kind and compares the surface heard below it with
 * the expected surface. SurfaceWalk uses WalkSpot and AlongSurface to find a long enough stretch,
 * holds W for one second and compares the footfall counts from before and after. WallApproach and
 * TopApproach search the camera's obstacles for an edge the walk can reach or step onto, FaceWall
 * frames such an edge, and RecordHop wraps a hop coroutine to record the audio mix and count the
 * footsteps played. GuideFlameStep1 checks the tutorial's first-hex glow and can film it. These
 * methods share the bootstrap, the foot transform and the camera, and most of them leave the foot
 * or the camera where they last put them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Ground;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
public sealed partial class PlayerSelfTest
{
    /// <summary>
    /// Each surface kind gets one point probe, and every probe moves the foot. A spot that can't be
    /// found gives null, which fails the check instead of skipping it.
    /// </summary>
    void SurfaceChecks(Footsteps footsteps)
    {
        SiteController controller = bootstrap.Controller;
        SiteData site = bootstrap.Site;
        IReadOnlyList<SiteGardenFeatures.Footbridge> bridges = SiteGardenFeatures.LoadFootbridges(site.siteId);
        RockField rocks = RockField.Active;
        WalkSurfaces walk = DrawnGround.Walk;

        // A grid of points around every hex's centre, so a road through any
        // hex shows up.
        List<Vector2> points = new();
        foreach (SiteData.Cell cell in site.cells)
        {
            // Nine offsets per axis, from -2 to 2 m in 0.5 m steps, give 81 points per hex. For
            // example, a hex at (10, 4) adds points with x from 8 to 12 and z from 2 to 6.
            for (float dx = -2f; dx <= 2f; dx += 0.5f)
            for (float dz = -2f; dz <= 2f; dz += 0.5f)
                points.Add(new Vector2(cell.x + dx, cell.z + dz));
        }

        // Puts the foot 0.05 m above the ground at the spot and asks the footsteps component which
        // surface lies below it. A null spot returns false, so the check fails.
        bool OnFoot(Vector2? point, Footsteps.Surface surface)
        {
            if (point == null) return false;
            Vector2 spot = point.Value;
            // Site points are kept as (x, z) in a Vector2, so spot.y goes in as the third
            // coordinate, and the ground height fills the middle one.
            foot = SiteFrame.ToUnity(spot.x, bootstrap.GroundY(spot.x, spot.y) + 0.05f, spot.y);
            return SurfaceBelow(footsteps) == surface;
        }

        // Takes the first grid point where the drawn walk reports a road. The cast to Vector2?
        // lets FirstOrDefault give null, rather than a zero vector, when no point lies on a road.
        Check(OnFoot(points.Cast<Vector2?>().FirstOrDefault(p => walk?.Top(p!.Value.x, p.Value.y) != null), Footsteps.Surface.Path),
            "a road");
        // The midpoint of the first footbridge's two ends is taken as a spot on its deck. A site
        // with no bridges gives null, and the check fails.
        Check(OnFoot(bridges.Count > 0 ? (Vector2?)((bridges[0].From + bridges[0].To) * 0.5f) : null, Footsteps.Surface.Wood), "a footbridge");
        (Vector2, Vector2, DecorWalk.Parts)? gazebo = PlacedGazebo();
        // Only the backyard gets the message naming the missing gazebo. On other sites a missing
        // gazebo still passes null to OnFoot, so that check fails too.
        if (gazebo == null && site.siteId == "backyard") Check(false,
            "a footfall on the backyard's placed gazebo's floor sounds as wood (no placed gazebo is drawn)");
        else Check(OnFoot(gazebo?.Item1, Footsteps.Surface.Wood), "a placed gazebo's wooden floor");
        // The walk-in roof cameras: each walk-in prop's roof plus each placed
        // walk-in's, the view's total.
        DecorView decor = bootstrap.View.Decor;
        // Counts walk-ins whose roof has at least three corners and adds the placed walk-ins'
        // roofs from the decor view. The camera's roof list must match this total exactly.
        int walkInRoofs = SiteProps.WalkIns(site, bootstrap.GroundY).Count(w => w.Roof.Length >= 3)
                        + decor.WalkRoofCount;
        Check(bootstrap.CameraController.Roofs.Count == walkInRoofs,
            $"the camera has the roof of each walk-in prop and placed walk-in ({bootstrap.CameraController.Roofs.Count} of {walkInRoofs})");
        Vector2? stone = null;
        if (rocks != null)
        {
            // The loop condition ends the search at the first rock that is shown, not over a step
            // and not where SlipsOnRocks holds.
            for (int i = 0; i < rocks.Count && stone == null; i++)
            {
                if (!rocks.Shown(i) || OverStep(rocks.Position(i)) || SlipsOnRocks(rocks.Position(i)))
                    continue;
                stone = rocks.Position(i);
            }
        }
        Check(OnFoot(stone, Footsteps.Surface.Rock), "a loose rock");

        // The drawn ground: a gravel road, a dirt road and a dirt track's rut
        // each sound as their own surface.
        List<SiteRoad> roads = SiteRoad.Load(site.siteId).Where(r => r.Painted).ToList();
        List<SiteGroundArea> areas = SiteGroundArea.Load(site.siteId, site.mappedCanopies);
        List<SitePad> pads = SitePad.Load(site.siteId, site)
                                    .Where(p => p.Surface == "gravel").ToList();
        // Each painted road's centre line is smoothed once. The same lines then go to all three
        // RoadSpot calls and to ClearLot.
        Dictionary<SiteRoad, List<Vector2>> lines = roads.ToDictionary(r => r, r => r.Smoothed(0.5f));

        // Gravel roads are expected to sound as rock, and dirt roads and dirt tracks both as dirt.
        // The last argument is true only for the dirt track.
        Check(OnFoot(RoadSpot(roads, areas, pads, lines, r => r.Surface == "gravel", false), Footsteps.Surface.Rock),
            "a gravel road");
        Check(OnFoot(RoadSpot(roads, areas, pads, lines, r => r.Surface == "dirt", false), Footsteps.Surface.Dirt),
            "a dirt road");
        Check(OnFoot(RoadSpot(roads, areas, pads, lines, r => r.Surface == "dirt-track", true), Footsteps.Surface.Dirt),
            "a dirt track's rut");
        // An asphalt lot's centroid, kept only when it lies inside the lot and
        // nothing else of the garden is on it.
        Vector2? onAsphalt = null;
        // Only asphalt areas whose polygon has three or more corners are tried. A null polygon
        // fails the property pattern.
        foreach (SiteGroundArea area in areas.Where(a => a.Surface == "asphalt"
                     && a.Polygon is { Count: >= 3 }))
        {
            // The centroid is the plain average of the corners. For example, corners (0,0), (4,0),
            // (4,2), (0,2) give (2,1). On a concave lot this point can fall outside the polygon,
            // which is why Inside is tested next.
            Vector2 centroid = new(area.Polygon.Average(q => q.x), area.Polygon.Average(q => q.y));
            if (Torlavex.Ground.RockLayout.Inside(area.Polygon, centroid) && ClearLot(centroid, area, roads, areas, pads, lines))
            {
                onAsphalt = centroid;
                break;
            }
        }
        Check(OnFoot(onAsphalt, Footsteps.Surface.Path), "an asphalt lot");
        // Searched out over the first hexes: a spot where a hex's grass grows,
        // and a spot in a hex with no grass at all, both clear of paths.
        Vector2? onGrass = null;
        Vector2? onBareEarth = null;
        // Only the first 400 hexes are searched. If a spot isn't found among them, its check
        // fails.
        foreach (SiteData.Cell cell in site.cells.Take(400))
        {
            IReadOnlyList<GroundCoverMask.Slot> slots = GroundCoverMask.SlotsFor(site, cell,
                WorldCells.Hex(controller.World, cell.index), controller.ServerNowMs);
            // The hex's own threshold is computed once and passed to every SlotAt lookup for that
            // hex.
            float threshold = GroundCoverMask.HexThreshold(cell, slots);
            // Each hex is sampled on a 7 by 7 grid, from -1.5 to 1.5 m in 0.5 m steps. The outer
            // loop stops once both spots are known.
            for (float dx = -1.5f; dx <= 1.5f && (onGrass == null || onBareEarth == null); dx += 0.5f)
            {
                for (float dz = -1.5f; dz <= 1.5f; dz += 0.5f)
                {
                    Vector2 candidate = new(cell.x + dx, cell.z + dz);
                    // Skips candidates over a step, where SlipsOnRocks holds, on a foundation, or
                    // where the wash field is above 0.3. It also skips painted ground, so what is
                    // heard comes from the hex alone.
                    if (OverStep(candidate) || SlipsOnRocks(candidate) || OnFoundation(candidate)
                        || WashField.Current.At(candidate.x, candidate.y) > 0.3f) continue;
                    if (footsteps.PaintedAt(candidate) != null) continue;
                    // The slot lookup takes the negated site z. A hex that has slots but none at
                    // the candidate gives neither kind of spot, and ??= keeps the first spot found
                    // of each kind.
                    if (slots.Count > 0 && GroundCoverMask.SlotAt(candidate.x, -candidate.y, slots, out _, threshold) >= 0)
                        onGrass ??= candidate;
                    else if (slots.Count == 0)
                        onBareEarth ??= candidate;
                }
            }
            if (onGrass != null && onBareEarth != null) break;
        }
        Check(OnFoot(onGrass, Footsteps.Surface.Grass), "a hex's grass");
        Check(OnFoot(onBareEarth, Footsteps.Surface.Dirt), "bare ground");
    }

    /// <summary>
    /// Builds the probe that WalkSpot calls with a start spot and a direction. It casts forward in
    /// 0.1 m steps for the first spot on the surface, then keeps walking in 0.1 m steps until the
    /// surface ends. It succeeds only if the foot went at least 0.8 m between entering
    /// and leaving. Walking past the limit without leaving the surface, or leaving too soon, drops
    /// that entry, and the cast moves on.
    /// </summary>
    Func<Vector2, Vector2, bool> AlongSurface(Footsteps footsteps, Footsteps.Surface surface, float meters)
    {
        bool Along(Vector2 from, Vector2 direction)
        {
            // For example, a 1.5 m stride casts 3.9 m. Strides of about 1.93 m or longer are
            // capped at 5 m.
            float cast = Mathf.Min(5f, GroundWalk.StepLength(EyeLevel.RunSpeed) * 2.6f);
            for (float step = 0.1f; step <= cast; step += 0.1f)
            {
                Vector2 spot = from + direction * step;
                foot = SiteFrame.ToUnity(spot.x, bootstrap.GroundY(spot.x, spot.y) + 0.05f, spot.y);
                if (SurfaceBelow(footsteps) != surface) continue;
                Vector2 run = spot;
                bool planted = false;
                // With meters at 4.5 the walk-on limit is 14.5 m.
                for (float walked = 0.1f; walked <= meters * 3 + 1f && !planted; walked += 0.1f)
                {
                    Vector2 at = spot + direction * walked;
                    foot = SiteFrame.ToUnity(at.x, bootstrap.GroundY(at.x, at.y) + 0.05f, at.y);
                    if (SurfaceBelow(footsteps) != surface)
                    {
                        if (Vector2.Distance(at, run) >= 0.8f) return true;
                        planted = true;
                    }
                }
            }
            return false;
        }
        return Along;
    }

    /// <summary>
    /// Skips when no stretch is found. Otherwise it stands at the spot, takes a screenshot, holds W
    /// through a one-second camera window and compares the per-surface footfall counts. It passes
    /// only with at least two new footfalls, all on the wanted surface. If the window ran too
    /// slowly, the result is inconclusive instead.
    /// </summary>
    IEnumerator SurfaceWalk(Footsteps footsteps, Footsteps.Surface surface, string kind)
    {
        _ = bootstrap.CameraController;
        const float LongRun = 4.5f;
        string check = $"a {1f:0} s run on {kind} sounds as {surface}";
        (Vector2 waterside, float dry)? spot = WalkSpot(LongRun, AlongSurface(footsteps, surface, LongRun));
        if (spot == null)
        {
            // No stretch of this kind long enough to walk on: nothing to measure.
            Skip(check, $"this site has no {Num(LongRun, "0.0")} m of {kind} to walk on");
            yield break;
        }

        StandAt(spot.Value, 3f);
        yield return Frames(3);
        yield return ScreenShot($"footfalls-{surface.ToString().ToLowerInvariant()}");

        // Counts is indexed by the Surface enum's value, so a copy taken before the walk lets each
        // surface's new footfalls be found by subtraction.
        int[] before = footsteps.Counts.ToArray();
        // A second's walk forward on the held W key.
        CameraWindow window = new(1f);
        // Queuing a keyboard state with W down holds the key. The empty state queued after the
        // window releases it.
        InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
        yield return During(window, null);
        InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
        yield return Frames(3);

        // For example, counts going from [3, 0, 5] to [3, 0, 8] give on = [0, 0, 3] and steps = 3.
        // The heard text names only the surfaces that gained footfalls.
        int[] on = footsteps.Counts.Select((c, i) => c - before[i]).ToArray();
        int steps = on.Sum();
        string heard = string.Join(", ", on.Select((c, i) => c <= 0 ? null : $"{(Footsteps.Surface)i} {c}").Where(s => s != null));
        string what = $"{check}: from ({Num(spot.Value.waterside.x, "0.0")}, {Num(spot.Value.waterside.y, "0.0")}) its {steps} footfalls sound as {(steps > 0 ? heard : "nothing")} (expected 2 or more, all {surface})";
        // A window that ran too slowly reports its reason instead of passing or failing.
        if (window.TooSlow) Inconclusive(what, window.Why);
        else Check(steps >= 2 && on[(int)surface] == steps, what);
    }

    // A JPEG of the view, saved to the capture directory; nothing without one.
    IEnumerator ScreenShot(string name)
    {
        if (CaptureDirectory == null) yield break;
        Directory.CreateDirectory(CaptureDirectory);
        // Waiting for the end of the frame lets the capture hold the fully rendered view. The
        // texture is destroyed after it is encoded at quality 90.
        yield return new WaitForEndOfFrame();
        Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
        string path = Path.Combine(CaptureDirectory, name + ".jpg");
        File.WriteAllBytes(path, texture.EncodeToJPG(90));
        Object.Destroy(texture);
        Debug.Log($"SelfTest: saved {path}.");
    }

    (Vector2 stand, Vector2 across, float along, float rise)? WallApproach()
    {
        // Tries each four-cornered climbable obstacle and each of its edges at least 2 m long. The
        // result gives the edge midpoint, the outward unit crossing, the wall's depth through that
        // edge, and the top's height above the feet at the start. The first edge whose start, far
        // side and both flanks are free is returned; if there is none, the result is null.
        SiteCameraController camera = bootstrap.CameraController;
        foreach (EyeLevel.Obstacle thing in camera.Obstacles.Where(
                     o => !float.IsPositiveInfinity(o.Climb) && o.Ring.Length == 4))
        {
            Vector2[] ring = thing.Ring;
            Vector2 centre = (ring[0] + ring[1] + ring[2] + ring[3]) * 0.25f;
            for (int edgeIndex = 0; edgeIndex < 4; edgeIndex++)
            {
                Vector2 low = ring[edgeIndex], high = ring[(edgeIndex + 1) % 4];
                if (Vector2.Distance(low, high) < 2f) continue; // a short edge
                Vector2 mid = (low + high) * 0.5f, crossing = (mid - centre).normalized;
                // For example, corners (0,0), (6,0), (6,2), (0,2) have centre (3,1). The edge from
                // (6,0) to (6,2) then has mid (6,1), crossing (1,0) and span 6.
                float span = 2f * Vector2.Distance(mid, centre);
                // Backed off four metres out from the edge.
                Vector2 start = mid + crossing * 4f;

                // A spot is free when the eye push-out and the pan-area clamp (margin 25) both
                // leave it in place, and its standing height is within 0.4 of the start's.
                bool Free(Vector2 spot) =>
                    Vector2.Distance(EyeLevel.PushOut(spot, camera.EyeY(spot.x, spot.y),
                        camera.Obstacles), spot) < 0.001f
                    && Vector2.Distance(SiteCameraController.ClampToArea(spot, camera.PanArea, 25f),
                        spot) < 0.001f
                    && Mathf.Abs(camera.StandFeet(spot.x, spot.y) - camera.StandFeet(start.x, start.y))
                        < 0.4f;

                // Past the wall's far face, and the ground along both sides of
                // it, clear.
                Vector2 face = mid - crossing * (span + 3.5f);
                bool clearAlong = true;
                // Samples 0.5 to 4 m out on the near side. On the far side it samples from 0.5 m
                // to 3.5 m past the wall, in steps of 0.375 m.
                for (float offset = 0; offset <= 4f && clearAlong; offset += 0.5f)
                    clearAlong = Free(mid + crossing * Mathf.Max(offset, 0.5f))
                                 && Free(mid - crossing * (span + 0.5f + offset * 0.75f));
                // The rise is the ground at the midpoint plus the obstacle's climb, minus the
                // standing height at the start.
                if (clearAlong && Free(start) && Free(face))
                    return (mid, crossing, span, bootstrap.GroundY(mid.x, mid.y) + thing.Climb
                                                           - camera.StandFeet(start.x, start.y));
            }
        }
        return null;
    }

    (Vector2 stand, Vector2 edge, Vector2 along, float rise, float aside, int direction)?
        TopApproach(bool wall = false)
    {
        // Looks for an edge the walk can step up onto. In top mode the height comes from TopAt; in
        // wall mode it is the ground plus the obstacle's climb, inside its ring only. An edge
        // qualifies when it is long enough and its top is 0.3 to 1.25 above the standing height
        // 3.2 m out. The top must also stay level along the edge in one direction, and the ground
        // out to 3 m must be free. The direction is +1 or -1 along the edge.
        SiteCameraController camera = bootstrap.CameraController;
        // Without baked walk surfaces every TopAt reads negative infinity, so top mode returns at
        // once.
        if (!wall && StandTops.LastBaked == null) return null;
        // Walls take every climbable obstacle; otherwise the obstacles with a
        // walkable top, or failing those, the unclimbable ones.
        List<EyeLevel.Obstacle> things = wall
            ? camera.Obstacles.Where(o => !float.IsPositiveInfinity(o.Climb)).ToList()
            : camera.Obstacles.Where(o => o.TopAt != null).ToList();
        // This is used only when no obstacle has a walkable top.
        if (!wall && things.Count == 0)
            things = camera.Obstacles.Where(o => float.IsPositiveInfinity(o.Climb)).ToList();
        // A wall's edge needs 2 m and a 2 m margin along it, a top's 6 m and 5 m.
        float minEdge = wall ? 2f : 6f, needMargin = wall ? 2f : 5f;
        foreach (EyeLevel.Obstacle thing in things)
        {
            Vector2[] ring = thing.Ring;
            float Top(Vector2 p) =>
                !wall ? TopAt(p)
                : !EyeLevel.Inside(ring, p) ? float.NegativeInfinity
                : bootstrap.GroundY(p.x, p.y) + thing.Climb;
            // The centroid is the average of the ring's corners.
            Vector2 cen = Vector2.zero;
            foreach (Vector2 corner in ring) cen += corner;
            cen /= ring.Length;
            for (int edgeIndex = 0; edgeIndex < ring.Length; edgeIndex++)
            {
                Vector2 edgeStart = ring[edgeIndex], edgeEnd = ring[(edgeIndex + 1) % ring.Length];
                if (Vector2.Distance(edgeStart, edgeEnd) < minEdge) continue; // a narrow edge, not a span
                Vector2 edgeMidpoint = (edgeStart + edgeEnd) * 0.5f;
                Vector2 along = (edgeEnd - edgeStart).normalized;
                // Pointing away from the ring's centroid.
                Vector2 aside = new(along.y, -along.x);
                // After the flip, edgeMidpoint - aside * d steps inward, toward the obstacle.
                if (Vector2.Dot(aside, edgeMidpoint - cen) < 0) aside = -aside;
                // In wall mode, across is the obstacle's depth through this edge: a midpoint 1 m
                // from the centroid gives 2 m. Touching is the inward probe depth, 0.4 m, or half
                // the depth on thinner walls.
                float across = wall ? 2f * Mathf.Abs(Vector2.Dot(edgeMidpoint - cen, aside)) : 0f;
                float touching = wall ? Mathf.Min(0.4f, across * 0.5f) : 0.4f;
                Vector2 watch = edgeMidpoint + aside * 3.2f;
                float standing = camera.StandFeet(watch.x, watch.y);
                float top = Top(edgeMidpoint - aside * touching);
                // The same top as at the edge; a spot with no top never matches.
                bool Flat(Vector2 spot) =>
                    !float.IsNegativeInfinity(Top(spot)) && Mathf.Abs(Top(spot) - top) < 0.5f;
                bool Free(Vector2 spot) =>
                    Vector2.Distance(EyeLevel.PushOut(spot, camera.EyeY(spot.x, spot.y),
                        camera.Obstacles), spot) < 0.001f
                    && Vector2.Distance(SiteCameraController.ClampToArea(spot, camera.PanArea, 25f),
                        spot) < 0.001f
                    && Mathf.Abs(camera.StandFeet(spot.x, spot.y) - standing) < 0.4f;
                float rise = top - standing;
                // A rise the walk climbs.
                if (rise < 0.3f || rise > 1.25f) continue;
                // A top stays level 1.5 m and 3 m in from its edge.
                if (!wall && (!Flat(edgeMidpoint - aside * 1.5f) || !Flat(edgeMidpoint - aside * 3f)))
                    continue;
                int direction = 0;
                // Tries +1 first. The top must match at half and at full margin along the edge,
                // which for a top is 2.5 m and 5 m. If neither direction matches, the edge is
                // skipped.
                foreach (int request in new[] { 1, -1 })
                {
                    if (Flat(edgeMidpoint - aside * touching + along * (request * needMargin * 0.5f))
                        && Flat(edgeMidpoint - aside * touching + along * (request * needMargin)))
                    {
                        direction = request;
                        break;
                    }
                }
                if (direction == 0) continue;
                bool clear = true;
                // Samples outward at 0.5 m steps up to 3 m.
                for (float ahead = 0.5f; ahead <= 3.2f && clear; ahead += 0.5f)
                    clear = Free(edgeMidpoint + aside * ahead);
                // For a wall, spots 0.5 to 1.5 m beyond the far face must not be pushed out, and
                // their standing height may be at most 0.4 above the near side's.
                if (wall)
                {
                    for (float rung = 0.5f; rung <= 1.5f && clear; rung += 0.5f)
                    {
                        Vector2 spot = edgeMidpoint - aside * (across + rung);
                        clear = Vector2.Distance(EyeLevel.PushOut(spot, camera.EyeY(spot.x, spot.y),
                            camera.Obstacles), spot) < 0.001f
                                && camera.StandFeet(spot.x, spot.y) - standing <= 0.4f;
                    }
                }
                if (clear) return (edgeMidpoint, aside, along, rise, across, direction);
            }
        }
        return null;
    }

    // The highest marked walk surface under a point, or negative infinity
    // where there is none.
    static float TopAt(Vector2 p)
    {
        WalkSurfaces marked = StandTops.LastBaked;
        if (marked == null) return float.NegativeInfinity;
        float top = marked.Highest(p.x, p.y);
        // NaN from Highest becomes negative infinity, so callers test a single value.
        return float.IsNaN(top) ? float.NegativeInfinity : top;
    }

    // Frames the camera over a point out from the wall's edge, turned along
    // its crossing.
    void FaceWall((Vector2 stand, Vector2 across, float along, float rise) wall,
                  float meters = 4f)
    {
        // The look target is meters out along the crossing and 4 above the ground. Atan2(x, y)
        // measures the yaw from the site's +y axis toward +x.
        Vector2 watch = wall.stand + wall.across * meters;
        float yaw = Mathf.Atan2(wall.across.x, wall.across.y);
        bootstrap.CameraController.Frame(SiteFrame.ToUnity(watch.x,
            bootstrap.GroundY(watch.x, watch.y) + 4, watch.y), 3f, 0.04f, yaw);
    }

    // Runs a hop with the sound on and records the mix: footfalls must play
    // and the recording must not be silent.
    IEnumerator RecordHop(IEnumerator hop, string folder = "wall-hop")
    {
        // A missing listener fails the check, since there would be no mix to record.
        AudioListener listener = Object.FindAnyObjectByType<AudioListener>();
        if (listener == null)
        {
            Check(false, "an audio listener for the hop's sound");
            yield break;
        }
        WindowScreenshot.MixRecorder recorder =
            listener.gameObject.AddComponent<WindowScreenshot.MixRecorder>();
        int rate = AudioSettings.outputSampleRate;
        recorder.Begin(rate * 2 * 8);
        // Sound is forced on for the hop, and the earlier setting is put back afterwards.
        bool soundWas = bootstrap.Controller.SoundOn;
        bootstrap.Controller.SoundOn = true;
        int before = bootstrap.Footsteps.Played;

        yield return hop;

        // Footfalls are counted before sound is switched back.
        int heard = bootstrap.Footsteps.Played - before;
        bootstrap.Controller.SoundOn = soundWas;
        yield return Frames(10); // lets the last sound tail out
        float[] mix = recorder.End();
        Object.Destroy(recorder);
        string heard2 = CaptureDirectory == null ? "not saved" : Path.Combine(CaptureDirectory, folder, "sound.wav");
        if (CaptureDirectory != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(heard2));
            WindowScreenshot.WriteWave(heard2, mix, recorder.Channels, rate);
        }
        // An empty mix counts as silent, so the check fails.
        float loudest = mix.Length == 0 ? 0 : mix.Max(Mathf.Abs);
        Check(heard > 0 && loudest > 0.001f,
            $"the {(folder == "wall-hop" ? "hop's" : folder + "'s")} sound played {heard} steps, loudest sample {Num(loudest, "0.000")} ({heard2})");
    }

    static bool GuideFlameOnly => LaunchArguments.Has("-guideFlameOnly");

    // Checks the first hex's guide glow and, when asked to, films it from the
    // default view and two closer looks.
    IEnumerator GuideFlameStep1(Tutorial tutorial)
    {
        SelectionOverlay marks = bootstrap.SelectionMarks;
        // Which glow is expected depends on whether the flame mode is on.
        string wanted = SelectionOverlay.GuideFlameOn ? "flame" : "band";
        Check(marks != null && marks.TutorialGuideGlow == wanted,
            $"step 1: the first hex has the guide's {wanted} ({marks?.TutorialGuideGlow ?? "no glow"})");
        // Filming happens only when one of the two flags is given.
        if (!LaunchArguments.Has("-guideFlameFilm") && !GuideFlameOnly) yield break;
        if (marks == null) yield break; // the step's own check failed: nothing to film
        // Filming needs a window: in batch mode only log that nothing was filmed.
        if (Application.isBatchMode)
        {
            // In batch mode this fails only when -guideFlameOnly was given. With just
            // -guideFlameFilm it passes and only logs.
            Check(!GuideFlameOnly,
                "-guideFlameOnly films the first hex: it needs a window (WINDOWED=1)");
            Debug.Log("SelfTest: -guideFlameFilm and -guideFlameOnly need a window "
                      + "(WINDOWED=1): nothing filmed.");
            yield break;
        }

        SiteCameraController camera = bootstrap.CameraController;
        // If the start hex can't be found, the step ends before the camera has moved.
        if (!bootstrap.Site.CellsByIndex.TryGetValue(tutorial.Site.startHex, out SiteData.Cell start)) yield break;

        // The view to return to after filming.
        (Vector3 target, float distance, float pitch, float yaw) view =
            (camera.Target, camera.Distance, camera.Pitch, camera.Yaw);
        // Aims 0.7 above the hex's ground from 28 away, at a pitch of π/10, keeping the current
        // yaw.
        Vector3 centre = SiteFrame.ToUnity(start.x, bootstrap.GroundY(start.x, start.z) + 0.7f, start.z);
        camera.Frame(centre, 28f, Mathf.PI / 10f, view.yaw);
        yield return Frames(30);
        // The glow cost is measured only on a full run, not with -guideFlameOnly.
        if (!GuideFlameOnly)
            yield return GuideGlowCost(marks);

        yield return FilmGuideFlame("view");

        // Two closer looks with the interface hidden.
        Hud hud = bootstrap.Interface;
        hud.SetInterfaceHiddenForTest(true);
        // The finally block brings the interface back even if filming throws.
        try
        {
            // Two closer distances, 10 and 5, both at pitch 0.3.
            foreach ((string name, float looking) in new[] { ("close", 10f), ("near", 5f) })
            {
                camera.Frame(centre, looking, 0.3f, view.yaw);
                yield return Frames(30);
                yield return FilmGuideFlame(name);
            }
        }
        finally
        {
            hud.SetInterfaceHiddenForTest(false);
        }
        // Puts back the camera view saved before filming.
        camera.Frame(view.target, view.distance, view.pitch, view.yaw);
        yield return Frames(30);
    }

    // Saves 45 frames at a fixed capture rate of 30 per second, restoring the
    // rate afterwards.
    IEnumerator FilmGuideFlame(string name)
    {
        // With a capture frame rate set, game time moves 1/30 s per rendered frame whatever the
        // real time taken, so the 45 frames cover 1.5 s. The finally block puts back the earlier
        // rate even if saving throws.
        int saved = Time.captureFramerate;
        Time.captureFramerate = 30;
        try
        {
            for (int frame = 0; frame < 45; frame++)
                yield return SaveWindow($"guide-flame-{name}-{frame:000}");
        }
        finally
        {
            Time.captureFramerate = saved;
        }
    }

    /// <summary>The surface the footsteps hear a step on where the foot stands.</summary>
    Footsteps.Surface SurfaceBelow(Footsteps footsteps)
    {
        (float x, float z) = SiteFrame.FromUnity(foot);
        return footsteps.SurfaceAt(new Footfall(Footfall.Kinds.Step, new Vector2(x, z), foot.y, 0f, 0f, 0, false, false, 0f));
    }

    /// <summary>Over a step the walk climbs onto.</summary>
    bool OverStep(Vector2 p) => bootstrap.CameraController.Obstacles.Any(o => o.Step && EyeLevel.Inside(o.Ring, p));

    /// <summary>On ground washed bare to rock, which a step hears as rock.</summary>
    bool SlipsOnRocks(Vector2 p) => WashField.Current.At(p.x, p.y) > 0.5f;

    /// <summary>On a built thing's footing that the walk stands on.</summary>
    bool OnFoundation(Vector2 p) => bootstrap.CameraController.Obstacles.Any(o => !o.Step && o.Standable && EyeLevel.Inside(o.Ring, p));

    /// <summary>
    /// A spot on the centre line of a picked road (on its first rut with rut), clear of everything
    /// else; null when none is.
    /// </summary>
    Vector2? RoadSpot(List<SiteRoad> roads, List<SiteGroundArea> areas, List<SitePad> pads,
        Dictionary<SiteRoad, List<Vector2>> lines, Func<SiteRoad, bool> pick, bool rut)
    {
        foreach (SiteRoad road in roads.Where(pick))
        {
            List<Vector2> line = lines[road];
            for (int i = 1; i < line.Count; i++)
            {
                Vector2 along = (line[i] - line[i - 1]).normalized;
                Vector2 spot = line[i] + new Vector2(-along.y, along.x) * (rut ? road.Strips()[0].offset : 0f);
                if (GroundClear(spot, null, road, roads, areas, pads, lines)) return spot;
            }
        }
        return null;
    }

    /// <summary>Nothing else of the garden is on the lot's spot.</summary>
    bool ClearLot(Vector2 spot, SiteGroundArea lot, List<SiteRoad> roads, List<SiteGroundArea> areas,
        List<SitePad> pads, Dictionary<SiteRoad, List<Vector2>> lines) => GroundClear(spot, lot, null, roads, areas, pads, lines);

    /// <summary>
    /// No other road, area or pad is on the spot, and no step, washed rock or footing.
    /// </summary>
    bool GroundClear(Vector2 spot, SiteGroundArea area, SiteRoad road, List<SiteRoad> roads, List<SiteGroundArea> areas,
        List<SitePad> pads, Dictionary<SiteRoad, List<Vector2>> lines)
        => !roads.Any(r => r != road && DistanceToLine(lines[r], spot) <= r.Width / 2f + 0.5f)
           && !areas.Any(a => a != area && a.Polygon is { Count: >= 3 } && Torlavex.Ground.RockLayout.Inside(a.Polygon, spot))
           && !pads.Any(p => p.Outline is { Count: >= 3 } && Torlavex.Ground.RockLayout.Inside(p.Outline, spot))
           && !OverStep(spot) && !SlipsOnRocks(spot) && !OnFoundation(spot);
}
}
