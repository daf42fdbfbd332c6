/*
 * Runs a scripted photo showcase as one coroutine made of three scenes in turn: a daytime rock
 * slope, a night view looking straight down, and a daytime close-up inside a plant. Each scene
 * sets the lighting hour and frames the orbit camera on a chosen spot. It then opens photo mode
 * with a P press and clicks photo-options when that element is shown. It moves and turns the photo
 * camera through test hooks, logs measurements and saves screenshots, then leaves photo mode with
 * another key press. The scenes share the orbit camera, the bootstrap's lighting, site and view,
 * and the interface root.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Ground;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>
    /// Player self test. Every press below is a real input the game also answers to, and the
    /// interface is driven by clicking its elements, found by name.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Photo showcase: a rock slope by day, a night view straight down and a close plant.</summary>
        private IEnumerator PhotoShowcase(SiteCameraController orbit, Hud hud, UnityEngine.UIElements.VisualElement root)
        {
            // Wait until the rock field is listed, but no longer than ten seconds.
            var wait = Time.realtimeSinceStartup + 10f;
            // Each pass waits one frame and reads real time, which time scale does not affect.
            // After ten seconds the test goes on even with no rocks listed, and the scan below
            // then keeps its defaults.
            while ((RockField.Active == null || RockField.Active.Count == 0)
                && Time.realtimeSinceStartup < wait)
                yield return null;

            // The null-conditional call leaves the hour unchanged when the bootstrap has no
            // lighting.
            bootstrap.Lighting?.SetHour(15.5f);

            // Pick the best scoring shown rock that is large enough and sits on a moderate slope.
            var bank = Vector2.zero;
            // If no rock qualifies, these defaults stand: the bank at the origin, the camera
            // offset along +x, and a radius of WallStartMeters.
            var bankSea = Vector2.right;
            float bankRadius = WallStartMeters;
            // Negative infinity lets the first qualifying rock win, even with a negative score.
            float best = float.NegativeInfinity;
            var field = RockField.Active;
            if (field != null && field.Count > 0)
            {
                for (int i = 0; i < field.Count; i++)
                {
                    if (!field.Shown(i)) continue;
                    var rock = field.Rock(i);
                    // Rocks under 0.75 radius or 0.45 height are too small for the shot.
                    if (rock.Radius < 0.75f || rock.Height < 0.45f) continue;
                    var at = field.Position(i);
                    float slope = orbit.SlopeInSequenceForTest(at.x, at.y);
                    // The slope must lie between FootstepsWalkSeconds and 35; the log below prints
                    // it in degrees.
                    if (slope < FootstepsWalkSeconds || slope > 35f) continue;
                    // The ground gradient around the rock; its downhill side is where the camera stands.
                    float gx = orbit.GroundY(at.x + 1f, at.y) - orbit.GroundY(at.x - 1f, at.y);
                    // Central differences span two metres. The Vector2's y holds world z, so the
                    // gradient points uphill and its negation points downhill.
                    float gz = orbit.GroundY(at.x, at.y + 1f) - orbit.GroundY(at.x, at.y - 1f);
                    var gradient = new Vector2(gx, gz);
                    // A squared length under 0.0001 (length under 0.01) gives no usable downhill
                    // direction, so the rock is dropped.
                    if (gradient.sqrMagnitude < 0.0001f) continue;
                    // Bigger, taller rocks on steeper ground score higher, and distance from the
                    // origin costs 0.03 per metre. For example, height 1, slope 20 and distance
                    // 100 give 20 + 20 - 3 = 37, plus the radius term.
                    float texture = rock.Radius * LevelColourPlantElevation + rock.Height * 20f + slope - at.magnitude * 0.03f;
                    // The strict comparison keeps the earlier rock on a tie.
                    if (texture > best)
                    {
                        best = texture;
                        bank = at;
                        bankRadius = rock.Radius;
                        var seaward = -gradient;
                        bankSea = seaward.normalized;
                    }
                }
            }

            // The camera target sits downhill of the rock, GrassStreakRows past its edge.
            var target = bank + bankSea * (bankRadius + GrassStreakRows);
            var toBank = bank - target;
            // With the defaults, toBank is (-(r+G), 0), so the yaw is Atan2(r+G, 0), which is
            // pi/2.
            float bankYaw = Mathf.Atan2(-toBank.x, -toBank.y);
            orbit.Frame(SiteFrame.ToUnity(target.x, orbit.GroundY(target.x, target.y), target.y),
                4f, DecorFarMostInOneBin, bankYaw);
            yield return Frames(20);

            yield return Press(Key.P);
            yield return WaitFor(() => PhotoMode.Active, 3f);
            yield return new WaitForSecondsRealtime(TopApproachMeters);
            // The click happens only when the element exists and is shown, so a missing or hidden
            // panel does not stop the run.
            var closing = root.Q("photo-options");
            if (closing != null && ShownToPlayer(closing))
            {
                yield return ClickInterface(closing);
                yield return Frames(10);
            }

            // The log records HeightAboveGround and PhotoFloorAt after the eight metre drop,
            // showing where the eye ended up.
            orbit.PhotoMoveForTest(Vector3.down * 8f);
            orbit.PhotoLookForTest(bankYaw, -0.04f);
            yield return Frames(12);
            Debug.Log($"SelfTest: showcase slope-10cm-a at ({bank.x:0.0}, {bank.y:0.0}) r={bankRadius:0.0} slope={orbit.SlopeInSequenceForTest(bank.x, bank.y):0.0}deg height={orbit.HeightAboveGround:0.000}m floor={orbit.PhotoFloorAt(orbit.transform.position):0.000}m eyeY={orbit.transform.position.y:0.000}m");
            yield return SaveWindow("board518-slope-10cm");

            // The direction is built from the components of toBank, swapped and negated. With the
            // default toBank of (-a, 0), it comes out as +z.
            var seaRay = new Vector3(-toBank.y, 0f, -toBank.x).normalized;
            orbit.PhotoMoveForTest(seaRay * 0.65f + Vector3.down * 2f);
            orbit.PhotoLookForTest(bankYaw + 0.22f, -0.02f);
            yield return Frames(12);
            Debug.Log($"SelfTest: showcase slope-10cm-b height={orbit.HeightAboveGround:0.000}m floor={orbit.PhotoFloorAt(orbit.transform.position):0.000}m");
            yield return SaveWindow("board518-slope-10cm-b");

            // The key is given by casting RibbonPerfCount to Key, and the test waits for
            // PhotoMode.Active to clear before moving to the next scene.
            yield return Press((Key)RibbonPerfCount);
            yield return WaitFor(() => !PhotoMode.Active, 3f);
            yield return Frames(6);

            // Night: frame the first cell with canopies, or the first cell.
            bootstrap.Lighting?.SetHour(23f);
            var center = Vector2.zero;
            var cells = bootstrap.Site?.cells;
            if (cells != null && cells.Count > 0)
            {
                // If no cell has canopies, the first cell is used; the centre then adds
                // WeatherHoldSeconds to both its x and z.
                var cell = cells.FirstOrDefault(c => c.canopies != null && c.canopies.Count > 0)
                    ?? cells[0];
                center = new Vector2(cell.x + WeatherHoldSeconds, cell.z + WeatherHoldSeconds);
            }
            orbit.Frame(SiteFrame.ToUnity(center.x, orbit.GroundY(center.x, center.y), center.y),
                4f, 0.1f, CloseLookDown);
            yield return Frames(20);

            yield return Press(Key.P);
            yield return WaitFor(() => PhotoMode.Active, 3f);
            yield return new WaitForSecondsRealtime(TopApproachMeters);

            // Straight down.
            var low = root.Q("photo-options");
            // Here the click also requires photo-lens to be shown. ShownToPlayer receives the raw
            // Q result, which is null when no element has that name.
            if (low != null && ShownToPlayer(low) && ShownToPlayer(root.Q("photo-lens")))
            {
                yield return ClickInterface(low);
                yield return Frames(8);
            }
            // A pitch of minus half pi radians is ninety degrees down. The log negates the stored
            // pitch and converts it to degrees.
            orbit.PhotoLookForTest(CloseLookDown, -Mathf.PI * 0.5f);
            yield return Frames(15);
            Debug.Log($"SelfTest: showcase night-85deg pitch={-orbit.PhotoPoseForTest.pitch * Mathf.Rad2Deg:0.0}deg");
            yield return SaveWindow("board518-night-85deg");
            yield return Press((Key)RibbonPerfCount);
            yield return WaitFor(() => !PhotoMode.Active, 3f);
            yield return Frames(6);

            // Day, 10.5: close to a plant.
            bootstrap.Lighting?.SetHour(10.5f);
            var pick = Vector3.zero;
            float pickRadius = 0f;
            // found alone decides whether the close-up scene runs.
            bool found = false;
            string what = null;
            // Whole plants first, then canopies of the site's cells.
            foreach (var id in bootstrap.View.VisiblePlantIds)
            {
                // A plant needs an extent, height at least HighlightPeriod and radius at least
                // 0.45. Each qualifying plant overwrites the pick, and the loop stops at the first
                // one no taller than 5.5, so if all are taller the last one stays.
                if (!bootstrap.View.PlantExtent(id, null, out var c, out float h, out float r) || h < HighlightPeriod || r < 0.45f) continue;
                pick = c + Vector3.up * (h * PlinthPitch);
                pickRadius = r;
                what = $"plant:{id} h={h:0.0} r={r:0.0}";
                found = true;
                if (h <= 5.5f) break;
            }
            if (!found)
            {
                var all = bootstrap.Site?.cells;
                if (all != null && all.Count > 0)
                    foreach (var cell in all)
                    {
                        if (cell.canopies == null || cell.canopies.Count == 0) continue;
                        // For canopies, PlantExtent gets a null id and the cell's canopy list. The
                        // canopy needs height 2 and radius WallStartMeters, the aim is 72 percent
                        // up its height, and the loop stops at the first canopy no taller than 10.
                        if (!bootstrap.View.PlantExtent(null, cell.canopies, out var c, out float h, out float r) || h < 2f || r < WallStartMeters) continue;
                        pick = c + Vector3.up * (h * 0.72f);
                        pickRadius = r;
                        what = $"canopy:{cell.index} h={h:0.0} r={r:0.0}";
                        found = true;
                        if (h <= 10f) break;
                    }
            }
            if (found)
            {
                // Level toward the plant from outside its radius, then move inside it.
                var toSite = new Vector3(0.85f, 0f, 0.52f).normalized;
                // After normalizing, toSite is about (0.853, 0, 0.522), so the yaw is
                // Atan2(-0.853, 0.522), about -1.02 radians.
                float yaw = Mathf.Atan2(-toSite.x, toSite.z);
                // The eye starts 2.2 beyond the radius, back along toSite, so it is framed from
                // outside the plant.
                var leaf = pick - toSite * (pickRadius + 2.2f);
                Debug.Log($"SelfTest: showcase close-leaf {what} crown={pick} outside={leaf}");
                orbit.FrameEye(leaf, 0.05f, yaw);
                yield return Frames(25);
                yield return Press(Key.P);
                yield return WaitFor(() => PhotoMode.Active, 3f);
                yield return new WaitForSecondsRealtime(TopApproachMeters);
                var options = root.Q("photo-options");
                if (options != null && ShownToPlayer(options) && ShownToPlayer(root.Q("photo-lens")))
                {
                    yield return ClickInterface(options);
                    yield return Frames(8);
                }
                orbit.PhotoLookForTest(yaw, 0f);
                var inside = pick - toSite * (pickRadius * 0.85f);
                // Subtracting the current pose position (Item1) turns the absolute point inside
                // into a move, placing the eye at 85 percent of the radius from the pick.
                orbit.PhotoMoveForTest(inside - orbit.PhotoPoseForTest.Item1);
                yield return Frames(12);
                yield return SaveWindow("board518-close-leaf-a");
                // Shots b and c each step a further DecorFarMostInOneBin along toSite.
                orbit.PhotoMoveForTest(toSite * DecorFarMostInOneBin);
                yield return Frames(12);
                yield return SaveWindow("board518-close-leaf-b");
                orbit.PhotoMoveForTest(toSite * DecorFarMostInOneBin);
                yield return Frames(12);
                yield return SaveWindow("board518-close-leaf-c");
                yield return Press((Key)RibbonPerfCount);
                yield return WaitFor(() => !PhotoMode.Active, 3f);
            }
            else
                Debug.LogWarning("SelfTest: showcase found no low foliage mesh for close-leaf capture");
        }
    }
}
