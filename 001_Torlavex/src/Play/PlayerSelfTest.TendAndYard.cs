/*
 * Runs two coroutine self-tests on the player screen. TendTest adds a virtual mouse and keyboard,
 * and also a touchscreen with a forced phone or tablet portrait layout when -touchLayout asks for
 * one. It then waits for the site to load, freezes the animals, weeds the hex nearest the camera
 * target that offers a weed job, and checks that Back closes the Tend view before restoring the
 * selection, layout and animals. ThenNowPlantYard uses debug actions to jump the tutorial to its
 * goal step and seed every pouch species. It then razes and replants each yard hex and grows the
 * site up to five times until the chapel stage is Won, logging the tally.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : UnityEngine.MonoBehaviour
    {
        private System.Collections.IEnumerator TendTest()
        {
            // Only the values tablet and phone switch to touch; any other value, or none, runs the
            // desktop path with mouse and keyboard alone.
            var touchLayout = LaunchArguments.Value("-touchLayout");
            var touch = touchLayout == "tablet" || touchLayout == "phone";
            // The mouse and keyboard are added even on touch runs; the touchscreen is made current
            // after them.
            mouse = InputSystem.AddDevice<UnityEngine.InputSystem.Mouse>();
            keyboard = InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>();
            mouse.MakeCurrent();
            keyboard.MakeCurrent();
            if (touch)
            {
                touchscreen = InputSystem.AddDevice<UnityEngine.InputSystem.Touchscreen>();
                touchscreen.MakeCurrent();
                InterfaceLayout.Force(touchLayout == "tablet"
                    ? InterfaceLayout.Kind.Tablet
                    : InterfaceLayout.Kind.Phone);
            }
            // Polls once per frame until the view's world, the interface and the controller all
            // exist, or until OfflineStartSeconds of real time pass, so a site that never loads
            // fails the check below instead of waiting forever.
            var deadline = UnityEngine.Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null
                 || bootstrap.Controller == null) && UnityEngine.Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            Check(bootstrap.Interface != null && bootstrap.View?.World != null,
                "tend: the site and its interface loaded");
            if (bootstrap.Interface == null || bootstrap.View?.World == null)
            {
                // The forced layout is cleared on this early exit as well as at the end, so the
                // simulated device does not stay forced after the test.
                if (touch) InterfaceLayout.Force(null);
                yield break;
            }

            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            var camera = bootstrap.CameraController;
            var device = InterfaceLayout.Simulated;
            if (touch)
            {
                // Scales the panel so the simulated device's width spans the screen, for example
                // 1170 pixels over a 390-wide device gives 3; TouchPoints is used only when no
                // device is simulated.
                hud.Panel.scale = UnityEngine.Screen.width / (device?.Width ?? TouchPoints(touchLayout == "tablet"));
            }
            if (!touch) yield return BatchDesktopScale();

            var name = !touch
                ? "desktop"
                : device?.Name ?? touchLayout;
            UnityEngine.Debug.Log(
                $"SelfTest: tend test, {name}, screen {UnityEngine.Screen.width}x{UnityEngine.Screen.height}, " +
                $"interface scale {hud.Panel.scale:0.00}.");
            yield return SetAnimalsFrozen(true, "tend");
            yield return Frames(SwayMaskLayer);

            var site = controller.Site;

            var middle = camera.Target;
            SiteData.Cell weedHex = null;
            // Walks all cells from nearest to farthest from the camera target and takes the first
            // that offers a Weed job now; squared distance orders them the same as distance.
            foreach (var candidate in site.CellsByIndex.Values.OrderBy(cell =>
                         UnityEngine.Vector3.SqrMagnitude(Torlavex.World.SiteFrame.ToUnity(cell.x, middle.y, cell.z) - middle)))
            {
                if (TargetsNow(candidate).Any(t => t.Verb == JobVerb.Weed))
                {
                    weedHex = candidate;
                    break;
                }
            }

            UnityEngine.Debug.Log($"SelfTest: tend: the weed hex is {weedHex?.index ?? "none"}.");
            Check(weedHex != null, "tend: a hex of this world has invasive grass to weed");
            // A shot of the Tend view at a step, and the hex detail once the view has come to rest.
            System.Collections.IEnumerator TendDevice(string shot) => SaveWindow($"tend-{name}-{shot}");
            System.Collections.IEnumerator ShowDetail() { hud.ForceRefresh(); yield return ViewStill(); }
            if (weedHex != null)
            {
                yield return TendWeed(weedHex, touch, TendDevice, ShowDetail);
            }

            // Touch closes the view by tapping the hex detail frame, desktop by clicking the Tend
            // button again; either way the view must shut within 3 seconds.
            if (hud.TendOpen)
            {
                if (touch)
                {
                    yield return TapInterface(
                        InterfaceElement(e => e.name == "frame-hex-detail"), "the Tend tab (Back)");
                }
                else
                {
                    yield return ClickInterface(hud.TendButtonForTest);
                }

                yield return WaitFor(() => !hud.TendOpen, 3f);
                Check(!hud.TendOpen, "tend: Back closes the Tend view");
                yield return ShowDetail();
                if (!touch)
                {
                    Check(!hud.TendToolsShown, "tend: the tools row goes with the view");
                }
            }

            // An empty selection with Replace deselects everything before the layout and animals
            // are restored.
            controller.ApplySelection(new string[0], SiteController.SelectOp.Replace, true);
            yield return Frames(3);
            if (touch)
            {
                InterfaceLayout.Force(null);
            }

            yield return SetAnimalsFrozen(false, "tend");
        }

        private System.Collections.IEnumerator ThenNowPlantYard()
        {
            var controller = bootstrap.Controller;
            var tutorial = controller.Tutorial;
            var site = bootstrap.Site;

            // Jumps the tutorial straight to its goal step, then waits up to 20 seconds for Step
            // to reach it.
            controller.DevAction(new JObject
            {
                ["type"] = "debug.tutorial.step", ["step"] = (JToken)tutorial.GoalStep
            });
            yield return WaitFor(() => Step() >= tutorial.GoalStep, 20f);
            Check(Step() >= tutorial.GoalStep,
                $"the tutorial is at its goal step {tutorial.GoalStep}, the whole yard open (step " +
                $"{Step()})");
            // Species come from the pouch view model, skipping empty slots and duplicates; with
            // none there is nothing to plant, so the test stops here.
            var species = SiteViewModel.Build(controller).Pouch
                .Where(p => p.Species != null).Select(p => p.Species).Distinct().ToList();
            Check(species.Count > 0, "the pouch holds species");
            if (species.Count == 0)
            {
                yield break;
            }

            // Only yard indices present in the site's cells are kept, so seeding, planting and the
            // Planted count all use the same list.
            var yard = tutorial.Site.yard.Where(index => site.CellsByIndex.ContainsKey(index)).ToList();
            foreach (var found in species)
            {
                // Each species gets yard.Count / species.Count + 3 seeds; with 10 hexes and 3
                // species that is 3 + 3 = 6 each, while the round-robin below plants at most 4 of
                // any one.
                controller.DevAction(new JObject
                {
                    ["type"] = "debug.seed", ["species"] = (JToken)found, ["amount"] = (JToken)(yard.Count / species.Count + 3)
                });
            }

            yield return WaitFor(Idle, 10f);
            // Every yard hex is razed of all targets first, and the plant orders are sent only
            // after the controller goes idle.
            foreach (var index in yard)
            {
                controller.Submit(new JObject
                {
                    ["type"] = "raze", ["cell"] = (JToken)index, ["target"] = (JToken)"all"
                });
            }

            yield return WaitFor(Idle, LevelColourPlantElevation);
            // Species are dealt round-robin: with 3 species, hex 0 gets species 0, hex 3 species 0
            // again, hex 4 species 1.
            for (var i = 0; i < yard.Count; i++)
            {
                controller.Submit(new JObject
                {
                    ["type"] = "plant", ["cell"] = (JToken)yard[i], ["species"] = (JToken)species[i % species.Count],
                    ["placement"] = (JToken)"random"
                });
            }

            yield return WaitFor(Idle, LevelColourPlantElevation);
            Check(Planted() == yard.Count,
                $"every yard hex holds a native ({Planted()} of {yard.Count})");
            var view = bootstrap.View;
            yield return new UnityEngine.WaitForSecondsRealtime(2f);
            // At most five grow rounds, stopping as soon as the chapel stage is Won; each round
            // waits for idle, then HudJobsStopAsksAbove frames, then for the controller to stop
            // being busy again.
            for (var year = 0; year < 5 && !Won(); year++)
            {
                controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = (JToken)true });
                yield return WaitFor(Idle, 10f);
                yield return Frames(HudJobsStopAsksAbove);
                if (Won())
                {
                    break;
                }

                yield return WaitFor(() => controller.Session.Pending.Count == 0, LevelColourPlantElevation);
            }

            UnityEngine.Debug.Log(
                $"SelfTest: then and now, the yard: {Planted()} of {yard.Count} hexes planted with " +
                $"{string.Join(", ", species)}; step {Step()}, " +
                $"won {Won()}.");

            bool Idle() => controller.Session.Pending.Count == 0;
            // Reads the stage number only from a Won stage; any other stage, or no chapel, counts
            // as 0.
            int Step() => controller.Tutorial is { Won: true } won ? won.Step : 0;
            bool Won() => controller.Tutorial?.Won == true;
            // Counts yard hexes whose planned cell has a flora species set.
            int Planted() => yard.Count(index => SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World, index)).Count > 0);
        }
    }
}
