/*
 * Exercises the plinth decoration end to end by feeding synthetic mouse and keyboard input to the
 * live site controller and then reading back both the saved decor rows, as JSON, and the scene
 * objects they produce. It first waits for the site to load and checks the plinth's look and
 * catalog row. It then places one plinth on level ground, where it measures the plinth, raises it
 * and lowers it, and one on steep ground. On the steep plinth it compares the shaft's material
 * with the cap's and clicks a pot onto its top. Animal freezing, decor mode, the chosen decor and
 * the optional post effect are set up early and undone at the end. The early exits happen before
 * any of that setup.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Torlavex.World;
using Live = Torlavex.Live;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // A plinth is placed on level ground, lifted to its highest and lowered back with the
        // Height tool, then placed on steep ground, where a pot is clicked onto its top.
        private IEnumerator DecorPlinthTest()
        {
            // These devices receive every queued state event. MakeCurrent makes them Mouse.current
            // and Keyboard.current, so the interface reads them rather than any real hardware.
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            mouse.MakeCurrent();
            keyboard.MakeCurrent();

            // The loop waits one frame at a time, up to OfflineStartSeconds, for the world,
            // interface and controller to appear. Whatever is still missing then is caught by the
            // check below.
            float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null)
                   && Time.realtimeSinceStartup < deadline)
                yield return null;

            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
            // The test stops here, before any setting is changed, so nothing needs restoring.
            if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;
            yield return BatchDesktopScale();

            controller = bootstrap.Controller;
            SiteData site = bootstrap.Site;
            var decor = bootstrap.View.Decor;
            Camera cam = bootstrap.CameraController.GetComponent<Camera>();
            var look = Live.DecorLooks.LookOf(PlinthId);
            Check(look != null && Decor.Catalog.TryGetValue(PlinthId, out _), "the plinth has a look and a catalog row");
            // Every later check uses row, so without a catalog entry there is nothing to compare
            // against.
            if (look == null || !Decor.Catalog.TryGetValue(PlinthId, out Decor.Entry row)) yield break;

            Check(look.Group == "Seating" && look.Seats.Count == 1 && look.Foundation != null && look.FoundationPalette,
                string.Format("the plinth is in the Seating tab, has one seat and a shaft in its palette (tab {0}, seats {1}, shaft {2}, in its palette {3})",
                    look.Group, look.Seats.Count, look.Foundation, look.FoundationPalette));
            // With HighestCm at 117 and the 3 cm a plinth stands over the ground, a fully raised
            // top should sit at 0.03 + 1.17 = 1.20 m, which is what the raised check below
            // expects.
            Check(row.Lifts && row.DeepestCm == 0 && row.HighestCm == 117,
                string.Format("its row rises 0 to 117 cm and never sinks ({0}, {1})", row.DeepestCm, row.HighestCm));
            // Animals are unfrozen with the same label as the last step.
            yield return SetAnimalsFrozen(true, "decor plinth");

            controller.SetDecorMode(true);
            yield return Frames(10);

            SiteLighting lighting = bootstrap.Lighting;
            // advanceTime is switched off so the light stays fixed at the chosen hour for every
            // photograph.
            if (lighting is not null)
            {
                lighting.advanceTime = false;
                lighting.hour = 11.62f;
                lighting.Apply();
            }
            // The post effect is made only for real captures with a capture directory set. It
            // stays null otherwise, which the ?. at the end allows for.
            post = ScalePost.Wanted && !Application.isBatchMode && CaptureDirectory != null ? ScalePost.Create(null) : null;
            SiteData.Cell open = OpenArea();
            near = new Vector2(open.x, open.z);

            // Each entry holds the cell and the number RootOf uses to find the plinth, followed by
            // two floats that are passed on to LowSideHeading.
            var placed = new List<(SiteData.Cell, long, float, float)>();
            yield return PlaceAGrid(
                site.ProjectCells.Where(IsSteep).OrderBy(Nearest),
                0, "level ground", placed);

            // The level checks run only if exactly one plinth was placed.
            if (placed.Count == 1)
            {
                var flat = placed[0];
                yield return InPlace(flat);
                var low = Clearance(flat, "on level ground at its lowest");
                Check(low.Item4, "on level ground: it stands level");
                Check(Mathf.Abs(low.Item1 - 0.03f) < 0.01f,
                    string.Format("on level ground: its top stands 3 cm over the highest ground under it ({0:0.0} cm)", low.Item1 * 100f));
                yield return Picture("plinth-level-low", flat, 0.1f);

                yield return StepHeight(flat, 500);
                // A missing row, or a row with no "lift" field, reads as 0 through the nullable
                // cast.
                long lift = ((long?)ItemsOf(flat.Item1).OfType<JObject>().FirstOrDefault(o => IsRowOf(o, flat))?["lift"]).GetValueOrDefault();
                Check(lift == row.HighestCm,
                    string.Format("the Height tool raises it as far as its row allows, and no further ({0} cm, its highest {1})", lift, row.HighestCm));
                yield return InPlace(flat);
                var high = Clearance(flat, "on level ground at its highest");
                Check(high.Item4, "raised: it stands level");
                // The expected 1.2 m is 3 cm of base plus the 117 cm highest lift. The tolerance
                // is a little looser here than the 1 cm used at the lowest height.
                Check(Mathf.Abs(high.Item1 - 1.2f) < 0.015f,
                    string.Format("raised: its top stands 1.2 m over the highest ground under it ({0:0.0} cm)", high.Item1 * 100f));
                Check(high.Item3 > 0f,
                    string.Format("raised: its shaft reaches into the ground ({0:0.0} cm under the lowest ground)", high.Item3 * 100f));
                yield return Picture("plinth-level-high", flat, 0.2f);

                yield return StepHeight(flat, -500);
                lift = ((long?)ItemsOf(flat.Item1).OfType<JObject>().FirstOrDefault(o => IsRowOf(o, flat))?["lift"]).GetValueOrDefault();
                Check(lift == 0L, string.Format("the Height tool takes it back to its lowest and not into the ground (lift {0})", lift));
            }

            // Each cell's slope is computed once and kept in a tuple. The bounds are exclusive, so
            // exactly 25 or 45 degrees is left out.
            List<SiteData.Cell> steep = site.ProjectCells
                .Select(c => (c, SlopeDeg(c.x, c.z)))
                .Where(c => c.Item2 > 25f && c.Item2 < 45f)
                .OrderBy(c => Nearest(c.Item1))
                .Select(c => c.Item1)
                .ToList();
            // A failure here is recorded but the test does not stop. With no cells, PlacePlinths
            // adds nothing and the steep block is skipped.
            Check(steep.Count > 0, string.Format("the site has ground of 25 to 45 degrees ({0} hexes)", steep.Count));
            int before = placed.Count;
            yield return PlaceAGrid(steep, 2, "steep ground", placed);

            // Success is judged by the count growing by one, because the list already holds the
            // level plinth.
            if (placed.Count == before + 1)
            {
                var slope = placed[placed.Count - 1];
                yield return InPlace(slope);
                var onSlope = Clearance(slope, "on steep ground");
                Check(onSlope.Item4, "on steep ground: it stands level");
                Check(Mathf.Abs(onSlope.Item1 - 0.03f) < 0.01f,
                    string.Format("on steep ground: its top stands 3 cm over the highest ground under it ({0:0.0} cm)", onSlope.Item1 * 100f));
                Check(onSlope.Item2 > DecorFarMostInOneBin,
                    string.Format("on steep ground: its low side shows a stone face ({0:0} cm from the lowest ground to its top)", onSlope.Item2 * 100f));
                Check(onSlope.Item3 > 0f,
                    string.Format("on steep ground: its shaft reaches the low side's ground ({0:0.0} cm under it)", onSlope.Item3 * 100f));

                MeshRenderer[] renderers = decor.RootOf(slope.Item1.index, slope.Item2).GetComponentsInChildren<MeshRenderer>(false);
                // The cap is the first renderer whose parent is not named "foundation", and the
                // shaft is the first renderer under one named "foundation".
                Material cap = renderers.FirstOrDefault(r => r.transform.parent?.name != "foundation")?.sharedMaterial;
                Material shaft = renderers.FirstOrDefault(r => r.transform.parent?.name == "foundation")?.sharedMaterial;
                Vector4 capTint = cap != null && cap.HasProperty("_TintA") ? cap.GetVector("_TintA") : Vector4.zero;
                Vector4 shaftTint = shaft != null && shaft.HasProperty("_TintA") ? shaft.GetVector("_TintA") : Vector4.zero;
                Debug.Log(string.Format("SelfTest: plinth: the cap draws with {0} tint {1}, the shaft with {2} tint {3}.",
                    cap?.shader.name, capTint, shaft?.shader.name, shaftTint));
                // Requiring capTint.w > 0 prevents a pass when both materials lack _TintA, because
                // both would then read as the zero vector and compare equal.
                Check(cap != null && shaft != null && cap.shader == shaft.shader && capTint.w > 0f && capTint == shaftTint,
                    "on steep ground: the shaft wears the cap's palette (the same shader and slot tint)");

                controller.SetDecorMode(true);
                if (controller.DecorEditing)
                {
                    // Tab is held for exactly one frame and then released, so the interface sees a
                    // single press.
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Tab));
                    yield return null;
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                    yield return Frames(6);
                }

                Transform plinth = decor.RootOf(slope.Item1.index, slope.Item2);
                // The camera is aimed from the heading LowSideHeading computes from this plinth's
                // two stored floats and decor.StandY.
                AimAt(plinth.position, 4f, 0.9f, LowSideHeading(slope.Item3, slope.Item4, decor.StandY));
                yield return Frames(10);

                controller.ChooseDecor("terracotta-pot", 0);
                // A fixed yaw of 0 keeps the pot's placement repeatable from run to run.
                controller.SetDecorYawForTest(0);
                // The cursor is aimed 3 cm over the plinth root, the same height the pot is
                // checked against below.
                Vector3 screen = cam.WorldToScreenPoint(plinth.position + Vector3.up * 0.03f);
                yield return MoveMouse(new Vector2(screen.x, screen.y));
                yield return Frames(6);

                var ghost = controller.DecorGhost;
                Check(ghost.HasValue && ghost.Value.Item6 == null && ghost.Value.Item8 == slope.Item2,
                    string.Format("the pot's ghost stands on the plinth ({0}, on {1})", controller.DecorGhost?.Item6, controller.DecorGhost?.Item8));
                // The placement counter is read before the click so that exactly one new placement
                // can be confirmed afterwards.
                int placedBefore = controller.DecorPlacedForTest;
                yield return Click(new Vector2(screen.x, screen.y));
                yield return Settle();

                // LastOrDefault takes the newest pot row on the cell, which ignores any pot placed
                // there earlier.
                JObject pot = ItemsOf(slope.Item1).OfType<JObject>().LastOrDefault(i => (string)i["item"] == "terracotta-pot");
                Check(controller.DecorPlacedForTest == placedBefore + 1 && (long?)pot?["on"] == slope.Item2,
                    "one click puts the pot on the plinth (" + pot?.ToString(Formatting.None) + ")");
                if (pot != null)
                {
                    // The pot's own "n" is what RootOf takes to find its scene object, just as the
                    // plinth's number finds the plinth.
                    Transform potRoot = decor.RootOf(slope.Item1.index, (long)pot["n"]);
                    if (potRoot is not null)
                    {
                        Debug.Log(string.Format("SelfTest: plinth: the pot stands {0:0.0} cm over the plinth's top, tilted {1:0.0}°.",
                            (potRoot.position.y - (plinth.position.y + 0.03f)) * 100f, Vector3.Angle(potRoot.up, Vector3.up)));
                        // The pot must be within 1 cm of the plinth's top and tilted less than
                        // half a degree.
                        Check(Mathf.Abs(potRoot.position.y - (plinth.position.y + 0.03f)) < 0.01f && Vector3.Angle(potRoot.up, Vector3.up) < 0.5f,
                            "the pot stands upright on the plinth's top");
                    }
                }
                yield return Picture("plinth-slope-pot", slope, 0.15f);
            }

            // Cleanup undoes the setup: the chosen decor is cleared, decor mode is left, the post
            // effect is removed if one was made, and animals are unfrozen.
            controller.ChooseDecor(null, 0);
            controller.SetDecorMode(false);
            post?.Destroy();
            yield return SetAnimalsFrozen(false, "decor plinth");
        }
    
        /// <summary>The record of the placed plinth, by its number.</summary>
        static bool IsRowOf(JObject row, (SiteData.Cell, long, float, float) at) => (long?)row["n"] == at.Item2;
    }
}
