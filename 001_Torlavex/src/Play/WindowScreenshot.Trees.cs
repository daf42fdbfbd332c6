/*
 * Photographs each requested tree species at chosen hours, then quits the application. Trees is a
 * coroutine that first checks the site's camera controller, lighting and vegetation, then freezes
 * the clock. For one species at a time, it plants seven mature trees around a fixed ground point.
 * For every hour it sets the lighting and yields four named views placed relative to that ring. It
 * then removes the trees and waits a few frames before the next species, and ends with exit code
 * 0, or 2 when the site was incomplete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Vegetation;
using Torlavex.World;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Torlavex;
using Torlavex.Live;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        private IEnumerator Trees(string folder, string filter)
        {
            SiteBootstrap bootstrap = GetComponent<SiteBootstrap>();
            // Any missing part ends the run with exit code 2 before anything is planted or any
            // folder is made.
            if (bootstrap == null || bootstrap.CameraController == null
                || bootstrap.Lighting == null || bootstrap.Vegetation == null)
            {
                Debug.LogError("Window capture: no site, camera controller, lighting or vegetation.");
                Application.Quit(2);
                yield break;
            }
            string output = Path.Combine(folder, "trees");
            Directory.CreateDirectory(output);
            // With the launch flag, every UI document's root is hidden so no interface appears in
            // the photographs.
            if (Array.IndexOf(LaunchArguments.All, "-windowHideInterface") >= 0)
                foreach (UIDocument document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                    if (document.rootVisualElement != null)
                        document.rootVisualElement.style.display = DisplayStyle.None;

            SiteLighting lighting = bootstrap.Lighting;
            lighting.advanceTime = false;   // anything after must not move the clock.
            // A filter other than "all" is a comma-separated list of species, each entry used as
            // given, without trimming.
            string[] shown = filter == "all" ? TreeIds : filter.Split(',');

            // The capture point is east then north, parsed with the invariant culture so a decimal
            // point reads the same under any locale; a malformed or one-part value throws here.
            string[] placing = (Argument("-captureTreesAt") ?? "150,-150").Split(',');
            float originEast = float.Parse(placing[0], CultureInfo.InvariantCulture);
            float originNorth = float.Parse(placing[1], CultureInfo.InvariantCulture);
            string[] hours = (Argument("-windowHours") ?? "12").Split(',');
            CameraControl.SiteCameraController controller = bootstrap.CameraController;
            var shots = new TreeShots { bootstrap = bootstrap, controller = controller, output = output };
            foreach (string tree in shown)
            {
                string species = tree;
                VegetationSpecies asset = VegetationSpecies.Load(
                    VegetationSpecies.PlantKey(species));
                if (asset == null || asset.variants.Count == 0)
                {
                    Debug.LogError("Window capture: no baked species plant-" + species + ".");
                    continue;
                }

                // Seven trees: one in the middle and six in a ring around it.
                List<int> planted = new List<int>();
                // mature holds each variant's last stage. For example, a widest crown of 2.5 gives
                // a reach of 4.25, while a crown of 1.5 gives 2.55, which is raised to the floor
                // of 3.
                List<VegetationSpecies.Stage> mature = asset.variants.Select(
                    v => v.stages[v.stages.Count - 1]).ToList();
                // The ring's radius grows with the widest mature crown.
                float reach = Mathf.Max(3f, 1.7f * mature.Max(m => m.crownRadius));
                Vector3 ground = shots.GroundAt(originEast, originNorth);
                // Pick 0 stands at the capture point. Picks 1 to 6 lie on the ring 60 degrees
                // apart, starting 0.3 radians round, cycle through the variants and are each
                // turned a further 47 degrees.
                for (int pick = 0; pick < 7; pick++)
                {
                    float around = pick * Mathf.PI / 3f + 0.3f;
                    float distance = pick == 0 ? 0f : reach;
                    float east = originEast + Mathf.Cos(around) * distance;
                    float north = originNorth + Mathf.Sin(around) * distance;
                    int variant = pick % asset.variants.Count;
                    // The id that Vegetation.Add returns is kept so each tree can be removed once
                    // its species is photographed.
                    planted.Add(bootstrap.Vegetation.Add(asset, variant,
                        asset.variants[variant].stages.Count - 1,
                        Matrix4x4.TRS(shots.GroundAt(east, north),
                            Quaternion.Euler(0f, 47 * pick, 0f), Vector3.one),
                        0.17f * pick + LoudnessWindow));
                }
                // outward points from the world origin to the capture point, falling back to
                // straight down within one unit of the origin; across is that direction turned a
                // quarter. With the default 150,-150, outward is about (0.71, -0.71) and across
                // about (0.71, 0.71).
                Vector2 outward = new Vector2(originEast, originNorth);
                outward = outward.sqrMagnitude > 1f ? outward.normalized : Vector2.down;
                Vector2 across = new Vector2(-outward.y, outward.x);
                float grownHeight = mature[0].height;

                foreach (string hour in hours)
                {
                    // An hour that does not parse is skipped, though it is still counted in the
                    // final log line.
                    if (!float.TryParse(hour, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                        continue;
                    lighting.hour = value;
                    lighting.Apply();
                    // The file stamp keeps the hour's text rather than the parsed value, so "6.5"
                    // names its views -h6.5.
                    string stamp = hour.Trim();

                    // Each view stands a set distance out along outward, nudged along across, and
                    // looks at a height above the ground sampled at the capture point; the four
                    // views are yielded one after another.
                    Vector2 step = new Vector2(originEast, originNorth) + outward * 2.5f + across * 0.4f;
                    yield return shots.Shot(species + "-base-h" + stamp, step.x, step.y, ground + Vector3.up * 0.35f);
                    step = new Vector2(originEast, originNorth) + outward * 1.2f - across * 0.2f;
                    yield return shots.Shot(species + "-bark-h" + stamp, step.x, step.y, ground + Vector3.up * 1.2f);
                    // The fork view aims at 30% of the first variant's mature height, held between
                    // 1.8 and 3.5: a 10-unit tree gives 3, and a 4-unit tree gives 1.8.
                    step = new Vector2(originEast, originNorth) + outward * 1.8f + across * 0.3f;
                    yield return shots.Shot(species + "-fork-h" + stamp, step.x, step.y,
                        ground + Vector3.up * Mathf.Clamp(grownHeight * 0.3f, 1.8f, 3.5f));
                    // The grove view scales its offset with reach, and its target is drawn back
                    // along across by 30% of reach.
                    step = new Vector2(originEast, originNorth) + outward * reach * 0.55f + across * reach * 0.5f;
                    yield return shots.Shot(species + "-grove-h" + stamp, step.x, step.y,
                        ground + Vector3.up * 1.5f - SiteFrame.ToUnity(across.x, 0f, across.y) * reach * 0.3f);
                }
                // Removing every planted id leaves the site as it was before this species; five
                // frames then pass before the next species is planted.
                foreach (int plant in planted) bootstrap.Vegetation.Remove(plant);

                for (int reel = 0; reel < 5; reel++)
                {
                    yield return null;
                }
            }
            // The logged species count includes any species skipped for lack of a baked asset.
            BarkTextureDetail.Report();
            Debug.Log("Window capture: trees done (" + shown.Length + " species, "
                + hours.Length + " hours)");
            Application.Quit(0);
        }
    }
}
