/*
 * Runs a set of in-game self checks on decorations and the interface, logging each measurement
 * with a "SelfTest:" prefix and reporting pass or fail through Check. Foundation checks compare
 * the height the decoration view picks against two ground samplers: the near one the item stands
 * on, and a far one that falls back to the near one. The height and light tests wrap their step
 * coroutines so that the light flag and any forced layout are put back afterwards. The phone-map
 * preview keeps originals and copies in the shared phoneMaps and phoneCopies fields, and the
 * filming view records the pages it hides in plinthFilmHidden so that a later call with on false
 * shows only those pages again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        Torlavex.World.ModelLibrary phoneModels;

        /// <summary>Checks a foundation where it stands: its base takes the ground as it is, or via its plane up to its bury cap.</summary>
        void CheckStand(string id, string where, string cell, DecorLooks.Look look, Transform root, float x, float z, DecorView decor, bool after)
        {
            Func<float, float, float> surface = decor.StandY;
            // When FarGroundY is null the far sampler is the near one, so every near and far pair
            // below measures the same ground.
            Func<float, float, float> whole = decor.FarGroundY ?? surface;
            // This 20-degree turn about y matches the 20 passed to the pose calls below, so the
            // sampled outline turns with the posed item.
            Quaternion leaning = Quaternion.Euler(0f, 20f, 0f);
            // An item without a foundation is sampled over a bare look whose Outline is half its
            // Size, so Outline acts as a half-extent; for example, a size of 1.2 by 0.8 gives an
            // outline of 0.6 by 0.4.
            var deck = look.Foundation != null ? look : new DecorLooks.Look { Outline = new Vector2(look.Size.x, look.Size.y) / 2f };
            var (nearLow, nearHigh) = DecorView.GroundUnder(deck, x, z, leaning, surface);
            var (farLow, farHigh) = DecorView.GroundUnder(deck, x, z, leaning, whole);
            // want is the origin height the view itself picks; lowest is the pose worked out
            // against the far ground.
            float want = decor.GroundPose(id, x, z, 20).pos.y;
            float lowest = DecorView.DecorationPose(look, x, z, 20, whole).Item1.y;
            // cap is NaN without a foundation and only feeds a message.
            float cap = look.Foundation != null ? look.Bury : float.NaN;
            // over is positive when the origin sits above the highest near ground under the
            // outline.
            float over = want - nearHigh;
            Debug.Log($"SelfTest: foundation {id} on {where} at {cell}: near ground {nearLow:0.00} to {nearHigh:0.00}, far {farLow:0.00} to {farHigh:0.00}, origin {want:0.00} (far {lowest:0.00}), origin over the highest ground {over:0.00}, over the lowest {want - nearLow:0.00}, drawn at {root.position.y:0.00}.");
            // && binds tighter than ||, so this returns when the item has not been placed yet, or
            // when it is a tilting item with no foundation; both cases are only logged.
            if (!after || look.Stance == "tilt" && look.Foundation == null) return;
            float restingY = root.position.y;
            // The drawn height must lie between the near and far pose heights, with 1.1 cm of
            // slack; for example, want 1.20 and lowest 1.25 accept anything from 1.189 to 1.261.
            Check(restingY >= Mathf.Min(want, lowest) - 0.011f && restingY <= Mathf.Max(want, lowest) + 0.011f,
                $"{id} on {where} is drawn between its two heights ({restingY:0.00}, {want:0.00} near, {lowest:0.00} far)");

            if (look.Foundation != null && look.Stance != "tilt")
            {
                if (Capped(look))
                {
                    // A capped foundation: its leaned base must stand as close to level as its lean allows.
                    foreach (var (height, kind) in new[] { (surface, "near"), (whole, "far") })
                    {
                        // Each pass poses the item on one sampler and tests its base plane at a 5
                        // by 5 grid over the outline.
                        var placed = DecorView.DecorationPose(look, x, z, 20, height);
                        var normal = placed.Item2 * Vector3.up;
                        float local = float.MinValue, ground = float.MinValue;
                        for (int column = -2; column <= 2; column++)
                            for (int row = -2; row <= 2; row++)
                            {
                                // column and row run from -2 to 2, so column/2 runs from -1 to 1
                                // and the grid spans from -Outline to +Outline around the origin.
                                var point = placed.Item1 + leaning * new Vector3(look.Outline.x * column / 2f, 0f, look.Outline.y * row / 2f);
                                // This is the height of the base plane above the sample point,
                                // found from the plane through placed.Item1 with this normal: y0
                                // minus (dx·nx + dz·nz)/ny.
                                float ray = placed.Item1.y - ((point.x - placed.Item1.x) * normal.x + (point.z - placed.Item1.z) * normal.z) / normal.y;
                                var (gx, gz) = SiteFrame.FromUnity(point);
                                // local keeps the highest the base floats over the ground, and
                                // ground keeps the deepest the ground rises above the base; for
                                // example, a level base at 1.00 over ground from 0.95 to 1.03
                                // gives local 0.05 and ground 0.03.
                                local = Mathf.Max(local, ray - height(gx, gz));
                                ground = Mathf.Max(ground, height(gx, gz) - ray);
                            }
                        float lean = Vector3.Angle(Vector3.up, normal);
                        Debug.Log($"SelfTest: foundation {id} on {where}, {kind} ground: its base stands {local * 100:0.0} cm over the lowest ground and {ground * 100:0.0} cm under the highest, leaned {lean:0.0} degrees.");
                        // The float may be at most Rise, plus 1 cm. It must also not fall below -1
                        // cm, which would mean that every sample point is buried.
                        Check(local <= look.Rise + 0.01f && local >= -0.01f, $"{id} on {where}: its base stands at most {look.Rise * 100:0} cm over the {kind} ground, and not under all of it ({local * 100:0.0} cm)");
                        Check(lean <= look.Lean + 0.05f, $"{id} on {where}: it leans at most {look.Lean:0} degrees ({lean:0.0})");
                        // Burial deeper than Bury passes only if the item has already risen to its
                        // Rise cap, so it could go no higher.
                        Check(ground <= look.Bury + 0.01f || local >= look.Rise - 0.01f,
                            $"{id} on {where}: the {kind} ground comes at most {look.Bury * 100:0} cm up its base, or it stands at its cap ({ground * 100:0.0} cm up, {local * 100:0.0} cm over)");
                    }
                }
                else
                {
                    // Without a cap, the origin may sit at most Bury below the highest ground,
                    // near and far, with DecorFarMostChanged as slack.
                    Check(want >= nearHigh - look.Bury - DecorFarMostChanged, $"{id} on {where}: the near ground comes at most {cap:0.00} up its base ({-over:0.00})");
                    Check(lowest >= farHigh - look.Bury - DecorFarMostChanged, $"{id} on {where}: the far ground too ({farHigh - lowest:0.00})");
                    // The origin must not stand above the lower of two heights: the lowest ground,
                    // and the highest ground minus Bury. For example, nearLow 0.9, nearHigh 1.3
                    // and Bury 0.2 allow at most 1.1 plus the slack.
                    Check(want <= Mathf.Max(nearLow, nearHigh - look.Bury) + DecorFarMostChanged, $"{id} on {where}: it stands no higher than it must");
                }

                // The search includes inactive children, so a foundation hidden on flat ground is
                // still found.
                var deckTable = root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "foundation");
                Check(deckTable != null, $"{id} on {where} has its foundation");
                if (deckTable != null)
                {
                    var bounds = deckTable.GetComponentInChildren<MeshFilter>(true).sharedMesh.bounds;
                    // This treats the mesh's lowest y, times the part's local y scale, as the
                    // foundation's reach below the origin.
                    float bottom = bounds.min.y * deckTable.localScale.y;
                    // The foundation must reach below the lowest ground at both heights, so no gap
                    // shows under the item.
                    Check(want + bottom <= nearLow && lowest + bottom <= farLow, $"{id} on {where}: its foundation reaches below the lowest ground ({want + bottom:0.00} under {nearLow:0.00}, {lowest + bottom:0.00} under {farLow:0.00})");
                    // When the origin's height over the lowest ground, plus the mesh's top, is
                    // within 5 mm, none of the foundation would show above the ground. Such a case
                    // is counted in the shared hiddenOnFlat and must be deactivated.
                    if (where == "flat" && Mathf.Max(want - nearLow, lowest - farLow) + bounds.max.y <= 0.005f)
                    {
                        hiddenOnFlat++;
                        Check(!deckTable.gameObject.activeSelf, $"{id} on flat ground draws no foundation");
                    }
                }
            }
            else
            {
                // This branch is reached by tilting items that have a foundation, and by items
                // with neither a foundation nor a tilt.
                if (look.Foundation != null)
                {
                    var pose = decor.GroundPose(id, x, z, 20);
                    var normal = pose.rot * Vector3.up;
                    float local = float.MinValue;
                    for (int column = -2; column <= 2; column++)
                        for (int row = -2; row <= 2; row++)
                        {
                            var point = pose.pos + leaning * new Vector3(look.Outline.x * column / 2f, 0f, look.Outline.y * row / 2f);
                            // Unlike the capped check, normal.y is held at no less than 0.1 so
                            // that a steep lean cannot blow up the division; a normal.y of 0.05 is
                            // taken as 0.1.
                            float ray = pose.pos.y - ((point.x - pose.pos.x) * normal.x + (point.z - pose.pos.z) * normal.z) / Mathf.Max(normal.y, 0.1f);
                            var (gx, gz) = SiteFrame.FromUnity(point);
                            local = Mathf.Max(local, surface(gx, gz) - ray);
                        }
                    // For a tilting item, only burial is bounded: the ground may rise at most Bury
                    // above its plane at any grid point.
                    Check(local <= look.Bury + DecorFarMostChanged,
                        $"{id} on {where}: the ground comes at most {look.Bury:0.00} up its plane ({local:0.00})");
                    var baseTable = root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "foundation");
                    Check(baseTable != null, $"{id} on {where} has its foundation");
                }
                else
                {
                    // An item with no foundation must sink at least 1 cm below the ground at its
                    // centre, and its top, origin plus Size.z, must clear the highest ground under
                    // it.
                    Check(want <= surface(x, z) - 0.01f + DecorFarMostChanged, $"{id} on {where}: it stands in the ground, not over it ({want:0.00}, ground {surface(x, z):0.00})");
                    Check(want + look.Size.z > nearHigh, $"{id} on {where}: its top stays over the ground");
                }
            }
        }

        /// <summary>Runs the decoration height steps with the decoration lights on, then puts back the lights, the decoration clock and a forced layout.</summary>
        IEnumerator DecorHeightTest()
        {
            // The light flag is saved before the steps run and restored in the finally block once
            // they end.
            bool wasEnabled = DecorLights.Enabled;
            DecorLights.Enabled = true;
            try
            {
                yield return DecorHeightSteps();
            }
            finally
            {
                DecorLights.Enabled = wasEnabled;
                if (bootstrap.Controller != null)
                    bootstrap.Controller.DecorClockForTest = null;
                // A layout forced by the -touchLayout launch argument is released again.
                if (LaunchArguments.Value("-touchLayout") != null)
                    InterfaceLayout.Force(null);
            }
        }

        /// <summary>How far an item's lowest drawn point sits over the middle of a stump's cut; null when there is no stump, cut or readable item.</summary>
        float? StumpItemGap(string trunk, SiteData.Cell cell, long n, out float shift, out string detail)
        {
            // The out values are set first, so every early null return still hands back a defined
            // shift and a message; detail then grows with each finding.
            shift = 0f;
            detail = "no stump drawn";
            WorldView view = bootstrap.View;
            PlantVisual stump = view.DeadTrees.StumpOf(trunk);
            if (stump == null || !stump.StumpFrame(out int variant, out int stage, out Matrix4x4 stumpFrame))
                return null;
            StumpSurfaces.Entry surfaces = StumpSurfaces.Get(stump.BakedSpecies.key, variant, stage);
            // !(cut > 0f) also turns away a NaN cut height, as well as zero or negative heights.
            if (surfaces == null || !(surfaces.cut > 0f) || !view.DrawnCopyMatrix(stump.PrimaryCopy, out Matrix4x4 copyFrame))
                return null;
            // seat is the middle of the cut, taken from the baked stump data into world space
            // through the drawn copy's matrix.
            Vector3 seat = copyFrame.MultiplyPoint3x4(new Vector3(surfaces.seatX, surfaces.cut, surfaces.seatZ));
            // m13 is the y translation, so shift is how far the drawn copy sits from the stump
            // frame vertically.
            shift = copyFrame.m13 - stumpFrame.m13;
            detail = $"the cut's middle at {seat.y:F3} m; the drawn ground {shift * 100f:+0.0;-0.0} cm off the exact ground at the stump's foot";
            Transform root = view.Decor.RootOf(cell.index, n);

            bool InRing(Transform part)
            {
                // The walk climbs the parents up to the item root, so a "ring" above the root
                // never counts.
                for (; part != null && part != root; part = part.parent)
                    if (part.name == "ring")
                        return true;
                return false;
            }

            if (root is null)
            {
                detail += "; no item drawn";
                return null;
            }
            float lowest = float.PositiveInfinity;
            // Only active meshes are read, because false leaves out inactive children.
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(false))
            {
                Mesh mesh = filter.sharedMesh;
                // Meshes that cannot be read on the CPU have no vertices to scan. Parts named
                // "dot-", "free-roots", or under a ring are left out of the lowest point.
                if (mesh is null || !mesh.isReadable || filter.name.StartsWith("dot-") || filter.name.Contains("free-roots") || InRing(filter.transform))
                    continue;
                Matrix4x4 toWorld = filter.transform.localToWorldMatrix;
                // Each vertex is taken to world space, so the minimum is the item's lowest drawn
                // point.
                foreach (Vector3 vertex in mesh.vertices)
                    lowest = Mathf.Min(lowest, toWorld.MultiplyPoint3x4(vertex).y);
            }
            if (float.IsPositiveInfinity(lowest))
            {
                detail += "; the item has no readable mesh";
                return null;
            }
            detail += $"; the item's lowest point at {lowest:F3} m";
            // A positive gap means the item floats over the cut, and a negative one means it sinks
            // in; a lowest point of 0.512 over a seat of 0.500 gives 0.012 m.
            return lowest - seat.y;
        }

        /// <summary>Runs the decoration light steps with the decoration lights on, then puts back the lights and a forced layout.</summary>
        IEnumerator DecorLightsTest()
        {
            // This uses the same save, enable and restore pattern as the height test, but with no
            // clock to clear.
            bool wasEnabled = DecorLights.Enabled;
            DecorLights.Enabled = true;
            try
            {
                yield return DecorLightsSteps();
            }
            finally
            {
                DecorLights.Enabled = wasEnabled;
                if (LaunchArguments.Value("-touchLayout") != null)
                    InterfaceLayout.Force(null);
            }
        }

        /// <summary>The decoration light steps: the lights page's first box, its all, words and test controls, a box stepped down and one held, each edit answered, then a short clip.</summary>
        IEnumerator DecorLightsSteps()
        {
            // Same devices and layout as the height steps.
            var layout = LaunchArguments.Value("-touchLayout");
            touch = layout == "tablet" || layout == "phone";
            mouse = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Mouse>();
            keyboard = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>();
            mouse.MakeCurrent();
            keyboard.MakeCurrent();
            if (touch)
            {
                touchscreen = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Touchscreen>();
                touchscreen.MakeCurrent();
                InterfaceLayout.Force(layout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            }
            var until = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null
                    || bootstrap.Controller == null) && Time.realtimeSinceStartup < until) yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
            if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;

            hud = bootstrap.Interface;
            controller = bootstrap.Controller;
            view = bootstrap.View;
            prefix = touch ? "frame-decor" : "decor";
            var suite = new SuiteScope { owner = this, controller = controller, touch = touch };
            var clip = new ClipScope { scope = suite, clipPrefix = prefix, hud = hud };
            var boxes = new LightBoxScope { scope = suite, prefix = prefix };
            var keys = new KeyScope { owner = this, controller = controller, hud = hud, view = view };

            // Decorate on (what O does), and a light chosen, so the page opens on its first box.
            controller.SetDecorMode(true);
            controller.ChooseDecor("solar-spotlight", -1);
            yield return OpenDecorLights();
            hud.ForceRefresh();
            yield return Frames(3);
            Check(InterfaceElement(boxes.IsFirstBox) != null, "the lights page shows its first box");
            // Its controls, each answered by the authority before the next.
            foreach (var name in new[] { "light-all", "light-words", "light-test" })
            {
                yield return clip.TapLight(name);
                yield return keys.WaitForAuthority();
            }
            // One box stepped down, one held until the world changes.
            var before = suite.WorldJson();
            yield return boxes.StepBoxDown(0);
            yield return keys.WaitForAuthority();
            yield return boxes.HoldBox(1);
            yield return keys.WaitForAuthority();
            Check(suite.WorldJson() != before, "stepping and holding the light boxes edits the world");
            Debug.Log("SelfTest: decor lights: boxes with the cursor: " + string.Join(", ", boxes.CursorBoxes()));
            yield return clip.ClipWindow(2f);
        }

        /// <summary>-decorPhoneMaps: draws every decoration's mipmapped maps from copies that skip their largest levels, as a phone would.</summary>
        void DecorPhoneMaps()
        {
            // The library is loaded once and cached; if Load gives null, this retries on the next
            // call.
            if (phoneModels is null)
                phoneModels = ModelLibrary.Load();
            int drawn = 0;
            foreach (Renderer renderer in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                Transform decoration = renderer.transform;
                // A renderer counts only if it has an ancestor whose name starts with "decor ";
                // the item key is the last space-separated word, so a name such as "decor 3 fern"
                // gives "fern".
                while (decoration != null && !decoration.name.StartsWith("decor "))
                    decoration = decoration.parent;
                if (decoration == null) continue;
                string item = decoration.name.Substring(decoration.name.LastIndexOf(' ') + 1);
                // Items the model library knows as decorations keep maps up to 1024, and all other
                // items keep maps up to 512.
                int keep = phoneModels != null && phoneModels.Decoration(item).HasValue ? 1024 : 512;
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null) continue;
                    foreach (int property in material.GetTexturePropertyNameIDs())
                    {
                        Texture map = material.GetTexture(property);
                        // Maps that are already phone copies are skipped, so running again never
                        // copies a copy.
                        if (map == null || phoneCopies.Contains(map)) continue;
                        // Copies are cached by their original map, so a map shared by many
                        // materials is copied once.
                        if (!phoneMaps.TryGetValue(map, out Texture copy))
                        {
                            copy = null;
                            if (map is Texture2D flat)
                            {
                                if (flat.ignoreMipmapLimit && flat.mipmapCount > 1)
                                    copy = PhoneCopy(flat, Mathf.Max(32, Mathf.Min(keep, Mathf.Max(flat.width, flat.height) / 2)));
                            }
                            else if (map is Texture2DArray layers && layers.ignoreMipmapLimit && layers.mipmapCount > 1)
                                copy = PhoneCopy(layers, 512);
                            // Maps that cannot be copied are not cached, so they are looked at
                            // again each time and stay unchanged in the material.
                            if (copy == null) continue;
                            phoneMaps[map] = copy;
                            phoneCopies.Add(copy);
                            Debug.Log($"SelfTest: phone maps: {item} {map.name} {map.width}x{map.height} drawn at {copy.width}x{copy.height}");
                        }
                        // This writes into the shared material, so every renderer that uses it
                        // shows the copy.
                        material.SetTexture(property, copy);
                    }
                    // The count covers every slot now holding a copy, including those filled on an
                    // earlier run.
                    foreach (int property in material.GetTexturePropertyNameIDs())
                    {
                        Texture map = material.GetTexture(property);
                        if (map is not null && phoneCopies.Contains(map))
                            drawn++;
                    }
                }
            }
            if (drawn == 0)
                Debug.LogError($"SelfTest: -decorPhoneMaps drew no decoration or flower with a phone map (model library {(phoneModels != null ? "loaded" : "missing")}): these pictures show the desktop's maps.");
        }

        /// <summary>How many mip levels to skip so the largest kept level is no bigger than keep, leaving at least one level.</summary>
        static int PhoneSkip(int size, int keep, int mips)
        {
            int skip = 0;
            // Each skipped level halves the size. For example, a size of 2048 with keep 512 skips
            // 2 levels. The mips - 1 bound always leaves the smallest level.
            while (size >> skip > keep && skip < mips - 1)
                skip++;
            return skip;
        }

        static Texture2D PhoneCopy(Texture2D map, int keep)
        {
            int skip = PhoneSkip(Mathf.Max(map.width, map.height), keep, map.mipmapCount);
            // Both sides shift by the same skip, so 2048 by 512 with a skip of 2 becomes 512 by
            // 128. Pixels are left uninitialised because every kept level is filled by the copy
            // below.
            var copy = new Texture2D(map.width >> skip, map.height >> skip, map.graphicsFormat, map.mipmapCount - skip,
                TextureCreationFlags.MipChain | TextureCreationFlags.DontInitializePixels)
            {
                name = map.name + " (phone)",
                wrapMode = map.wrapMode,
                filterMode = map.filterMode,
                anisoLevel = map.anisoLevel,
                ignoreMipmapLimit = true,
            };
            // Source level l lands on copy level l - skip, copied on the GPU.
            for (int level = skip; level < map.mipmapCount; level++)
                Graphics.CopyTexture(map, 0, level, copy, 0, level - skip);
            return copy;
        }

        static Texture2DArray PhoneCopy(Texture2DArray layers, int keep)
        {
            int skip = PhoneSkip(Mathf.Max(layers.width, layers.height), keep, layers.mipmapCount);
            var copy = new Texture2DArray(layers.width >> skip, layers.height >> skip, layers.depth, layers.graphicsFormat,
                TextureCreationFlags.MipChain | TextureCreationFlags.DontInitializePixels, layers.mipmapCount - skip)
            {
                name = layers.name + " (phone)",
                wrapMode = layers.wrapMode,
                filterMode = layers.filterMode,
                anisoLevel = layers.anisoLevel,
                ignoreMipmapLimit = true,
            };
            // Every layer is copied level by level with the same shift as the flat maps.
            for (int layer = 0; layer < layers.depth; layer++)
                for (int level = skip; level < layers.mipmapCount; level++)
                    Graphics.CopyTexture(layers, layer, level, copy, layer, level - skip);
            return copy;
        }

        /// <summary>Hides every shown interface page and frames the camera over a spot for filming, or shows the hidden pages again.</summary>
        IEnumerator PlinthFilmView(bool on, Vector2 at, float yaw)
        {
            if (on)
            {
                SiteController.HideHover = true;
                foreach (UIDocument document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                {
                    VisualElement page = document.rootVisualElement;
                    // Pages that were already hidden are not recorded, so showing the pages again
                    // leaves them hidden.
                    if (page is null || page.resolvedStyle.display == DisplayStyle.None) continue;
                    page.style.display = DisplayStyle.None;
                    plinthFilmHidden.Add(document);
                }
                // at holds site x and z; the camera is framed on a point 4 m above the ground
                // there.
                bootstrap.CameraController.Frame(SiteFrame.ToUnity(at.x, bootstrap.GroundY(at.x, at.y) + 4f, at.y), 3f, 0.45f, yaw);
            }
            else
            {
                SiteController.HideHover = false;
                foreach (UIDocument document in plinthFilmHidden)
                {
                    if (document == null) continue;
                    VisualElement page = document.rootVisualElement;
                    if (page is not null)
                        page.style.display = StyleKeyword.Null;
                }
                plinthFilmHidden.Clear();
            }
            yield return Frames(10);
        }

        /// <summary>Frames the camera so that its view centre lands on the given point, correcting the aim a few times.</summary>
        void AimAt(Vector3 world, float distance, float pitch, float yaw)
        {
            DecorView decor = bootstrap.View.Decor;
            Transform eye = bootstrap.CameraController.transform;
            var (targetX, targetZ) = SiteFrame.FromUnity(world);
            var aim = new Vector2(targetX, targetZ);
            for (int pass = 0; pass < 6; pass++)
            {
                // Each pass frames the ground height under the current aim, then measures where
                // the view centre meets the target's height.
                bootstrap.CameraController.Frame(SiteFrame.ToUnity(aim.x, decor.StandY(aim.x, aim.y), aim.y), distance, pitch, yaw);
                // A camera looking nearly level would meet that height far off or never, so aiming
                // stops here.
                if (eye.forward.y > -0.05f) return;
                var (hitX, hitZ) = SiteFrame.FromUnity(eye.position + eye.forward * ((world.y - eye.position.y) / eye.forward.y));
                // The miss is added to the aim; for example, a target of (10, 5) hit at (10.4,
                // 4.8) moves the aim by (-0.4, 0.2) for the next of up to six passes.
                aim += new Vector2(targetX - hitX, targetZ - hitZ);
            }
        }

        /// <summary>The screen rectangle a box covers, measured from the top left, with the screen's size.</summary>
        static string ScreenBox(Camera eye, Bounds box)
        {
            float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
            for (int corner = 0; corner < 8; corner++)
            {
                // The three low bits of corner choose the minus or plus extent on x, y and z, so
                // the eight values reach all eight corners.
                Vector3 point = box.center + Vector3.Scale(box.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                Vector3 screen = eye.WorldToScreenPoint(point);
                left = Mathf.Min(left, screen.x);
                right = Mathf.Max(right, screen.x);
                // Screen y counts up from the bottom, so it is flipped to count from the top.
                top = Mathf.Min(top, Screen.height - screen.y);
                bottom = Mathf.Max(bottom, Screen.height - screen.y);
            }
            return $"{left:0} {top:0} {right:0} {bottom:0} of {Screen.width} {Screen.height}";
        }

        /// <summary>Spots around each project cell with a single raised top 0.2 to 2 m over the ground where a pot may be placed, the lowest first.</summary>
        static List<(float x, float z, long floor)> DeckSpots(SiteData site, SiteBootstrap bootstrap)
        {
            // Rise is carried only for sorting and is dropped from the result.
            var spots = new List<(float x, float z, long floor, float rise)>();
            Decor.Tops tops = site.DecorTopsTable;
            if (tops is null)
                return new List<(float x, float z, long floor)>();
            foreach (SiteData.Cell cell in site.ProjectCells)
                for (float dx = -3.2f; dx <= 3.2f; dx += 0.8f)
                    for (float dz = -3.2f; dz <= 3.2f; dz += 0.8f)
                    {
                        float x = cell.x + dx;
                        float z = cell.z + dz;
                        // Tops are looked up in whole centimetres, and the floors they give back
                        // are in centimetres too.
                        IReadOnlyList<long> floors = tops.At((long)Mathf.Round(x * 100f), (long)Mathf.Round(z * 100f));
                        // Spots with no top, or with stacked tops, are left out, so the pot's
                        // floor is never in doubt.
                        if (floors.Count != 1) continue;
                        float rise = floors[0] / 100f - bootstrap.GroundY(x, z);
                        if (rise < 0.2f || rise > 2f) continue;
                        var order = new JObject
                        {
                            ["type"] = "decor.place",
                            ["cell"] = cell.index,
                            ["item"] = "terracotta-pot",
                            ["palette"] = 0,
                            ["x"] = (long)Mathf.Round(dx * 100f),
                            ["z"] = (long)Mathf.Round(dz * 100f),
                            ["yaw"] = 0,
                            ["floor"] = floors[0],
                        };
                        // A null refusal means the same placement order as the game would send is
                        // accepted, so only spots a pot can really take are kept.
                        if (Decor.PlaceRefusal(null, cell, order, 0L, site.siteId, 0u, tops, null, null, null, null) == null)
                            spots.Add((x, z, floors[0], rise));
                    }
            return spots.OrderBy(s => s.rise).Select(s => (s.x, s.z, s.floor)).ToList();
        }

        /// <summary>In decoration mode the Photo button's camera icon is a square inside the button, and the button inside the compass box.</summary>
        void CheckDecorPhotoButton(string size)
        {
            VisualElement button = InterfaceElementAny(e => e.name == "photo-button");
            // The button must be displayed as flex; otherwise the check is skipped with a log
            // message, not failed.
            if (button is null || button.resolvedStyle.display != DisplayStyle.Flex)
            {
                Debug.Log($"SelfTest: {size}: no Photo button in the tray (run with -photoMode), so its camera is not checked");
                return;
            }
            VectorIcon icon = button.Q<VectorIcon>();
            Rect box = button.parent.worldBound;
            Rect face = button.worldBound;
            Rect cameraIcon = icon?.worldBound ?? default;
            Debug.Log($"SelfTest: {size}: decoration mode: compass box {box}, Photo button {face}, camera {cameraIcon}");
            // With 0.5 px of slack, the icon must be square, lie within the button on all four
            // edges, and the button's bottom must not pass the compass box; the box's other edges
            // are not checked.
            Check(icon != null && cameraIcon.height > 0f && Mathf.Abs(cameraIcon.width - cameraIcon.height) <= 0.5f
                    && cameraIcon.yMin >= face.yMin - 0.5f && cameraIcon.yMax <= face.yMax + 0.5f
                    && cameraIcon.xMin >= face.xMin - 0.5f && cameraIcon.xMax <= face.xMax + 0.5f
                    && face.yMax <= box.yMax + 0.5f,
                $"{size}: in decoration mode the camera is a square inside the Photo button, inside the compass box (box {box}, button {face}, camera {cameraIcon})");
        }
    }
}
