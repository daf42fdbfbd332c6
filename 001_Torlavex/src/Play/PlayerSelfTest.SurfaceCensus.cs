/*
 * Audits the interface a player sees and presses it the way a player would. SurfaceCensus walks
 * the Hud's and the director's element trees into keyed SeenSurface rows. ScopeOf gives each row a
 * scope, and CheckSurfaceScopes compares those scopes with what ExpectedScopes owes for the
 * current mode. CheckSurfaceLayout checks the same rows for leaving the window and for covering
 * each other, and SurfaceChecks repeats that read with every player-sized panel rescaled, then
 * restores the scales. Every problem goes through SurfaceViolation, which dedupes by key across
 * the run and separates backlog matches from new failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Torlavex;
using Torlavex.Globe;
using Torlavex.UI;
using Torlavex.Vegetation;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    /// <summary>
    /// The player behaving by hand. This part checks the surfaces a player is shown — which
    /// ones are up for the situation, that they fit the window and do not cover each other —
    /// and presses them the way a player would.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        (bool touch, bool tablet)? sweepLayout;
        bool sweepMenu;

        /// <summary>
        /// Finds how close the drawn bark growth comes to point, less reach, with a two-pass search
        /// over the shell's surface coordinates. The first pass is a coarse grid of quarter-row
        /// steps by 96 bearings, and the second is a fine grid around the best coarse sample. With
        /// Rows = 3 the coarse pass visits rows 0 to 8, so 9 × 96 = 864 samples. The result stays
        /// positive infinity when no sample passes Visit, and a negative result means point lies
        /// within reach of the growth.
        /// </summary>
        private static float DrawnBarkGap(BarkSurface bark, float stageHeight, float reach, Vector3 point)
        {
            BarkShell shell = bark.Shell;
            float rowStep = shell.rowStep / 4f;
            float angleStep = Mathf.PI * 2f / 96f;
            float best = float.PositiveInfinity, bestY = 0, bestBearing = 0;
            for (int i = 0; i <= (shell.Rows - 1) * 4; i++)
            {
                for (int j = 0; j < 96; j++)
                {
                    Visit(j * angleStep, i * rowStep);
                }
            }
            // The fine pass centres on a copy of the best coarse sample, so its grid stays put
            // while Visit keeps moving bestY and bestBearing.
            float row = bestY, col = bestBearing;
            // The fine pass steps a sixteenth of a coarse step: about 0.0041 rad in bearing
            // (2π/96/16) and rowStep/16 in height, from -16 steps up to VegShadowPixelStep steps.
            for (int i = -16; i <= VegShadowPixelStep; i++)
            {
                for (int j = -16; j <= VegShadowPixelStep; j++)
                {
                    Visit(col + j * angleStep / 16f, row + i * rowStep / 16f);
                }
            }
            return best;

            // A sample is skipped, leaving best unchanged, when it lies outside 0 to stageHeight,
            // where the shell's radius is not positive, or where the bark gives no spot.
            void Visit(float x, float y)
            {
                if (y < 0 || y > stageHeight || !shell.Radius(x, y, out float radius) || radius <= 0 || !bark.SpotAt(x, y, out Vector3 at, out Vector3 normal))
                {
                    return;
                }
                // The gap is measured across the surface. The offset to the sample is projected
                // onto the plane of the bark's outward normal there, so depth along that normal
                // does not count. A zero normal falls back to world up.
                float gap = (Vector3.ProjectOnPlane(point - at, normal == Vector3.zero ? Vector3.up : normal)).magnitude - reach;
                if (gap < best)
                {
                    (best, bestY, bestBearing) = (gap, y, x);
                }
            }
        }

        // Each finding is reported once. A finding whose key matches a backlog entry is printed
        // as KNOWN — it did not go away — and anything that matches NO entry fails the run.
        private void SurfaceViolation(string key, string detail)
        {
            // HashSet.Add returns false for a key already seen in this run, so a repeated finding
            // neither logs nor counts again, even when its detail differs.
            if (!surfaceFindings.Add(key))
            {
                return;
            }
            // Each backlog pattern is escaped, its * turned into .*, and anchored at both ends, so
            // "cover|frame-*|*" matches any cover finding whose first key starts with "frame-".
            // With no match, FirstOrDefault yields the default pair, whose second item is null,
            // and the finding counts as new.
            string known = SurfaceBacklog.FirstOrDefault(b => Regex.IsMatch(key, "^" + Regex.Escape(b.Item1).Replace("\\*", ".*") + "$")).Item2;
            if (known != null)
            {
                surfaceKnown++;
                UnityEngine.Debug.Log($"SelfTest: surfaces: known ({known}) {key}: {detail}");
                return;
            }
            surfaceNew++;
            // New findings are counted in surfaceNew and fail the run through Check.
            Check(false, $"surfaces: {key}: {detail}");
        }

        /// <summary>
        /// One surface named: its own name, else its first class that is neither plain nor one of
        /// Unity's own, else its type.
        /// </summary>
        private static string SurfaceName(VisualElement element)
        {
            if (element == null)
            {
                return "none";
            }
            if (!string.IsNullOrEmpty(element.name))
            {
                return element.name;
            }
            // Classes starting with "unity-" and those in PlainClasses are passed over; an element
            // with neither a name nor another class is named by its type.
            return element.GetClasses().FirstOrDefault(c => !PlainClasses.Contains(c) && !c.StartsWith("unity-")) ?? element.GetType().Name;
        }

        /// <summary>
        /// Whether this element and every parent are shown right now: none of them computes
        /// <c>display: none</c>, is hidden, is faded out or carries the "hidden" class, and the
        /// element is laid out with a size.
        /// </summary>
        private static bool SurfaceShown(VisualElement element)
        {
            // An element attached to no panel is never shown, and this test also catches a null
            // element.
            if (element?.panel == null)
            {
                return false;
            }
            for (VisualElement probe = element; probe != null; probe = probe.parent)
            {
                IResolvedStyle style = probe.resolvedStyle;
                // Opacity below 0.02 counts as faded out, and one ancestor failing any test hides
                // the whole subtree.
                if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden || style.opacity < 0.02f || probe.ClassListContains("hidden"))
                {
                    return false;
                }
            }
            Rect box = element.worldBound;
            // A box 1 pt or smaller in either direction, or one whose x is NaN, does not count as
            // drawn.
            return box.width > 1f && box.height > 1f && !float.IsNaN(box.x);
        }

        /// <summary>
        /// Everything the player is looking at, read off the element tree the way the game put it
        /// there: the Hud's overlay, dialog and frame layers, then the director's own interface
        /// roots.
        /// </summary>
        private List<SeenSurface> SurfaceCensus()
        {
            List<SeenSurface> seen = new List<SeenSurface>();
            Hud hud = bootstrap.Interface;
            if (hud != null)
            {
                VisualElement root = hud.InterfaceRoot;
                foreach (VisualElement child in root.Children())
                {
                    // The job bars, the top layer and the halo layer are skipped whole, so none of
                    // their children enter the census.
                    if (child.ClassListContains("job-bars") || child.ClassListContains("top-layer") || child.ClassListContains("halo-layer")) continue;
                    // Each child of the overlay layer is one surface, and its Fill is measured
                    // against the root's box like every Hud row.
                    if (child == hud.OverlayLayerForTest)
                    {
                        foreach (VisualElement surface in child.Children())
                        {
                            AddSeen(seen, surface, "overlay", root.worldBound);
                        }
                    }
                    else if (child == hud.DialogLayerForTest)
                    {
                        foreach (VisualElement surface in child.Children())
                        {
                            // A "dialog-stacked" child is unwrapped one level, so its children
                            // enter the census as dialogs in its place.
                            if (surface.ClassListContains("dialog-stacked"))
                            {
                                foreach (VisualElement inner in surface.Children()) AddSeen(seen, inner, "dialog", root.worldBound);
                            }
                            else
                            {
                                AddSeen(seen, surface, "dialog", root.worldBound);
                            }
                        }
                    }
                    else
                    {
                        // Every other root child is read through AddFrame, as a "phone" layer when
                        // it carries that class and as "frame" otherwise.
                        AddFrame(seen, child, child.ClassListContains("phone") ? "phone" : "frame", root.worldBound, 0);
                    }
                }
            }
            GlobeHud director = bootstrap.Director?.Interface;
            if (director != null)
            {
                string[] layer = { "planet", "planet-upper", "planet-cover" };
                int n = 0;
                foreach (VisualElement column in director.RootsForTest)
                {
                    // Director roots are named by position: the first is "planet", the second
                    // "planet-upper", and the third and any later ones "planet-cover". n advances
                    // even past a null root, so later roots keep their names, and each column's
                    // own box is its Fill reference.
                    string name = layer[Mathf.Min(n++, layer.Length - 1)];
                    if (column != null)
                    {
                        AddFrame(seen, column, name, column.worldBound, 0);
                    }
                }
            }
            return seen;
        }

        /// <summary>
        /// One pass over a surface's live chrome, into <paramref name="list"/>. Containers are
        /// transparent by definition — their whole job is to hold other surfaces, and taking them
        /// in as surfaces would double-count every child against its own parent. A child inside a
        /// ScrollView is cut to the content viewport it scrolls in.
        /// </summary>
        private void AddFrame(List<SeenSurface> list, VisualElement parent, string layer, Rect screen, int depth, Rect? clip = null)
        {
            foreach (VisualElement child in parent.Children())
            {
                // Up to depth 4, an element with a container class is opened and its children are
                // read instead; a container met deeper is taken in as a surface itself. Entering a
                // ScrollView narrows the clip to its content viewport, cut again by any outer
                // clip, and that clip passes down to every descendant.
                if (depth < 4 && child.GetClasses().Any(c => SurfaceContainers.Contains(c)))
                {
                    AddFrame(list, child, layer, screen, depth + 1, child is ScrollView scroll ? Clipped(scroll.contentViewport.worldBound, clip) : clip);
                }
                else
                {
                    AddSeen(list, child, layer, screen, clip);
                }
            }
        }

        // A scroll view's own box runs through its scrollbars, which can reach past the window's
        // edge; the rows it actually scrolls are the part caught, so the box is cut to the clip.
        private static Rect Clipped(Rect box, Rect? clip)
        {
            // With no clip, the box passes through whole.
            if (clip is not Rect c) return box;
            // The intersection of the two boxes. When they do not meet, the result has zero or
            // negative width or height, which AddSeen drops as too small.
            return Rect.MinMaxRect(Mathf.Max(box.xMin, c.xMin), Mathf.Max(box.yMin, c.yMin), Mathf.Min(box.xMax, c.xMax), Mathf.Min(box.yMax, c.yMax));
        }

        /// <summary>
        /// Adds one shown element as a census row. It is skipped when its name or any of its
        /// classes is in NotSurfaces, or when its clipped box is 1 pt or smaller in either
        /// direction. Fill marks a box covering at least 95% of the reference width and height, and
        /// the offscreen and cover sweeps leave those rows out.
        /// </summary>
        private static void AddSeen(List<SeenSurface> list, VisualElement element, string layer, Rect screen, Rect? clip = null)
        {
            if (!SurfaceShown(element) || NotSurfaces.Contains(element.name) || element.GetClasses().Any(c => NotSurfaces.Contains(c)))
            {
                return;
            }
            Rect box = Clipped(element.worldBound, clip);
            if (box.width <= 1 || box.height <= 1)
            {
                return;
            }
            // Key by name, not by census position: a child that appears one frame and not
            // the next shifts every index after it, so the run compared surfaces that were
            // never the same surfaces. The child's own name wins over an ancestor's class.
            string key = layer + "/" + SurfaceName(element);
            // Repeated keys are numbered from 2. Three shown elements named "card" in the dialog
            // layer become dialog/card, dialog/card#2 and dialog/card#3, because the count of
            // earlier matches is 0, 1 and 2.
            int repeats = list.Count(s => s.Key == key || s.Key.StartsWith(key + "#"));
            list.Add(new SeenSurface
            {
                Key = repeats == 0 ? key : $"{key}#{repeats + 1}",
                Layer = layer,
                Element = element,
                Box = box,
                Fill = box.width >= screen.width * 0.95f && box.height >= screen.height * 0.95f,
            });
        }

        /// <summary>
        /// Which surface scope this census entry belongs to, recorded where the surface was
        /// <i>made</i> — the registry entry whose element it is. Anything the registry never saw
        /// falls back to inference from its layer and its name.
        /// </summary>
        private SurfaceScope ScopeOf(SeenSurface seen)
        {
            // The registry lookup is by element reference, so a recorded scope wins over anything
            // the layer or the key would suggest.
            Surface recorded = Surfaces.Registered.FirstOrDefault(s => s.Element == seen.Element);
            if (recorded != null) return recorded.Scope;
            // With no record, the first director root is always Planet, and the other planet roots
            // are App when their key is in AppSurfaces, else Planet. Other layers try AppSurfaces,
            // PlanetSurfaces, TutorialSurfaces and FieldSurfaces in that order, mapping to App,
            // Planet, Tutorial and Field; a key in none of them is Site.
            if (seen.Layer == "planet") return SurfaceScope.Planet;
            if (seen.Layer.StartsWith("planet")) return AppSurfaces.Contains(seen.Key) ? SurfaceScope.App : SurfaceScope.Planet;
            return AppSurfaces.Contains(seen.Key)
                ? SurfaceScope.App
                : PlanetSurfaces.Contains(seen.Key)
                    ? SurfaceScope.Planet
                    : TutorialSurfaces.Contains(seen.Key)
                        ? SurfaceScope.Tutorial
                        : FieldSurfaces.Contains(seen.Key)
                            ? SurfaceScope.Field
                            : SurfaceScope.Site;
        }

        /// <summary>
        /// The scopes this situation owes on screen. App always shows (the command bar); travel
        /// owes its own scope, except while landing at or arriving on a site; the planet owes the
        /// field; everywhere else owes the site, its collect layer while no dialog or page is
        /// open, and the tutorial's while one runs.
        /// </summary>
        private HashSet<SurfaceScope> ExpectedScopes()
        {
            HashSet<SurfaceScope> set = new HashSet<SurfaceScope> { SurfaceScope.App };
            GameDirector director = bootstrap.Director;
            Hud hud = bootstrap.Interface;
            // Arriving holds only in Site mode during the "Landing" or "Arrival" travel phase. A
            // director that is still Traveling then falls through to the site branch instead of
            // owing Travel.
            bool arriving = director != null && director.Current == GameDirector.Mode.Site
                            && (director.TravelPhase == "Landing" || director.TravelPhase == "Arrival");
            if (director != null && director.Traveling && !arriving)
            {
                set.Add(SurfaceScope.Travel);
            }
            else if (director != null && director.Current == GameDirector.Mode.Globe)
            {
                set.Add(SurfaceScope.Planet);
            }
            else
            {
                // Everything below Planet — the site band and every directory site — owes the
                // site's layers.
                set.Add(SurfaceScope.Site);
                // Collect is owed only while no dialog and no page is open; with no Hud it is not
                // owed at all.
                if (hud != null && !hud.DialogOpen && !hud.PageOpen)
                {
                    set.Add(SurfaceScope.Field);
                }
                // The tutorial scope is owed whenever a controller exists and holds a tutorial.
                if (bootstrap.Controller?.Tutorial != null)
                {
                    set.Add(SurfaceScope.Tutorial);
                }
            }
            return set;
        }

        /// <summary>
        /// Which surfaces show outside the scopes this situation owes, by scope rather than by
        /// surface so a surface that appears, moves, or changes modality mid-sequence still has
        /// to state its situation; and which owned surfaces show while the registry says they do not.
        /// </summary>
        private void CheckSurfaceScopes(string change, bool log = true)
        {
            HashSet<SurfaceScope> expect = ExpectedScopes();
            List<SeenSurface> seen = SurfaceCensus();
            // With log on, each call prints the owed scopes in order, the registry's description
            // and every row's key with its scope.
            if (log) UnityEngine.Debug.Log($"SelfTest: surfaces after {change}: expected scopes {string.Join(", ", expect.OrderBy(s => s))}; registry {Surfaces.Describe()}; on screen: {string.Join(", ", seen.Select(s => $"{s.Key}({ScopeOf(s)})"))}");
            foreach (SeenSurface s in seen)
            {
                SurfaceScope scope = ScopeOf(s);
                // A surface in any owed scope passes, and every other surface is checked further.
                if (expect.Contains(scope)) continue;
                // While travelling, the site's own chrome may lag the transition; a site
                // surface that was opened still counts.
                if (expect.Contains(SurfaceScope.Travel) && scope == SurfaceScope.Site && !Opened(s)) continue;
                // The key carries the change, so a stray surface is reported once after each
                // different change but only once per change.
                SurfaceViolation($"scope|{s.Key}|{change}", $"{s.Key} belongs to {scope} and shows after {change}, where {string.Join(", ", expect)} are active");
            }
            // The reverse direction: a surface owned by the HUD or the director's interface
            // that is on screen while the registry says it does not show.
            foreach (Surface owned in Surfaces.Registered.Where(s => ReferenceEquals(s.Owner, bootstrap.Interface) || ReferenceEquals(s.Owner, bootstrap.Director?.Interface)))
            {
                // Only surfaces owned by the Hud or by the director's interface are checked here,
                // and only when their element is shown while Surfaces.Shows says it is not.
                if (owned.Element != null && SurfaceShown(owned.Element) && !Surfaces.Shows(owned)) SurfaceViolation($"registry|{owned.Id}|{change}", $"{owned} shows, but the registry says it does not (active: {Surfaces.ActiveText})");
            }
        }

        /// <summary>
        /// Every surface check that reads THIS frame's layout, in one place: the placement sweep,
        /// the fit readers, and — unless the game is loading or on a touch layout — the same
        /// placement sweep again with every player-sized panel resized, after which the panels
        /// get their own scales back.
        /// </summary>
        private System.Collections.IEnumerator SurfaceChecks(string point, string size, bool loading)
        {
            // The first read uses the panels' current scales and an empty variant, so its keys
            // carry the bare point.
            CheckSurfaceLayout(point, size, "");
            Hud root = bootstrap.Interface;
            foreach (InterfaceOverflow.Problem p in InterfaceOverflow.Find(root.InterfaceRoot))
            {
                // Overflow problems are keyed by element, point and size, so each overflowing
                // element counts once per shape.
                SurfaceViolation($"fit|{p.Element}|{point}|{size}", p.ToString());
            }
            // A touch window pins every panel scale at 1; the sweep has nothing to reset from
            // and skips the round trip.
            if (loading || InterfaceLayout.Touch)
            {
                yield break;
            }
            // Each player-sized panel's current scale, and whether the dev bar had its own size,
            // are read before anything changes so they can be put back afterwards.
            Dictionary<string, float> scales = Hud.PlayerSizedPanels.ToDictionary(p => p, p => root.PanelScaleOf(p));
            bool ownDevBar = root.DevBarOwnSize;
            foreach (string p in Hud.PlayerSizedPanels)
            {
                // Every player-sized panel gets the same scale, WeatherHoldSeconds, with record
                // set to false.
                root.SetPanelScale(p, WeatherHoldSeconds, save: false);
            }
            // Two refresh-and-wait rounds, six frames and then four, come before the resized read,
            // so it sees the layout at the new scales.
            root.ForceRefresh();
            yield return Frames(6);
            root.ForceRefresh();
            yield return Frames(4);
            CheckSurfaceLayout(point, size, "resized");
            // The resized read carries the "resized" variant, so its findings key apart from the
            // first read, and SaveSized gets the matching point-size-resized label.
            SaveSized($"{point}-{size}-resized");
            foreach (var kv in scales)
            {
                // Restoring walks the saved dictionary, so each panel gets back exactly the scale
                // read before the sweep.
                root.SetPanelScale(kv.Key, kv.Value, save: false);
            }
            // When the dev bar had no size of its own before the sweep, its scale is reset, so it
            // ends the sweep without one.
            if (!ownDevBar)
            {
                root.ResetPanelScale("devbar", save: false);
            }
            root.ForceRefresh();
            // Six frames after the last refresh let the restored layout settle before the caller
            // reads on.
            yield return Frames(6);
        }

        /// <summary>
        /// One placement read on this shape: what passes the window's edge, what covers what,
        /// the planet over the windows, and on a touch layout the safe area and the edges.
        /// </summary>
        private void CheckSurfaceLayout(string point, string size, string variant = "")
        {
            // The Hud root's box is the window that every menu must stay within.
            Rect window = bootstrap.Interface.InterfaceRoot.worldBound;
            // The MENUS only: the planet's own layers are the planet field's own rule's business.
            List<SeenSurface> seen = SurfaceCensus().Where(s => !s.Layer.StartsWith("planet")).ToList();
            // An empty variant keeps the point as it is; otherwise the key reads like
            // "point-resized".
            string shaped = variant == "" ? point : $"{point}-{variant}";
            // Nothing but a whole-window surface goes off the page; the 1.5 pt of rounded-corner
            // slack is the same tolerance the cover sweep uses.
            foreach (SeenSurface s in seen.Where(s => !s.Fill))
            {
                Rect b = s.Box;
                // Each edge may pass the window by at most ClickRiseRatio, and a box sticking out
                // on any side is one finding per key and shape.
                if (b.xMin < window.xMin - ClickRiseRatio || b.yMin < window.yMin - ClickRiseRatio || b.xMax > window.xMax + ClickRiseRatio || b.yMax > window.yMax + ClickRiseRatio)
                {
                    SurfaceViolation($"offscreen|{s.Key}|{shaped}|{size}", $"{s.Key} {b} passes the window {window}");
                }
            }
            // Two surfaces may not share any of the drawing. Layer rule: dialogs are MENUS, which
            // sit over the field by design, dismiss-by-tap surfaces are menus too, and the app's
            // own surfaces are left out.
            List<SeenSurface> rows = seen.Where(s => !s.Fill && s.Layer != "dialog" && !LightDismiss(s) && ScopeOf(s) != SurfaceScope.App).ToList();
            // Each unordered pair is compared once because j starts after i, so n rows make
            // n(n-1)/2 comparisons.
            for (int i = 0; i < rows.Count; i++)
            {
                for (int j = i + 1; j < rows.Count; j++)
                {
                    (SeenSurface a, SeenSurface b) = (rows[i], rows[j]);
                    // Two elements one contains are expected to share their box; so is the strip.
                    if (Nested(a.Element, b.Element) || a.Element.ClassListContains("fr5-strip") || b.Element.ClassListContains("fr5-strip")) continue;
                    // The overlap is the intersection of the two boxes; when they do not meet, its
                    // width or height is negative and the size test below fails.
                    Rect overlap = Rect.MinMaxRect(Mathf.Max(a.Box.xMin, b.Box.xMin), Mathf.Max(a.Box.yMin, b.Box.yMin), Mathf.Min(a.Box.xMax, b.Box.xMax), Mathf.Min(a.Box.yMax, b.Box.yMax));
                    // Stock pairs that are drawn to touch are let through before any size test.
                    if (StockMeetsByDesign(a.Element, b.Element, overlap))
                        continue;
                    // A shared area counts only when it exceeds ClickRiseRatio in both directions,
                    // so edges that merely touch pass.
                    if (overlap.width > ClickRiseRatio && overlap.height > ClickRiseRatio)
                    {
                        SurfaceViolation($"cover|{a.Key}|{b.Key}|{shaped}|{size}", $"{a.Key} {a.Box} and {b.Key} {b.Box} share {overlap.width:0}×{overlap.height:0} pt");
                    }
                }
            }
            // The planet-over-window, safe-area and edge checks receive the same shaped point and
            // size, so their findings are keyed per shape like the ones above.
            CheckPlanetOverWindows(shaped, size);
            // The safe-area and edge lints read a touch layout only.
            if (!InterfaceLayout.Touch) return;
            foreach (string problem in SafeAreaProblems(out _))
            {
                // Safe-area findings are keyed by the first word of the problem text.
                SurfaceViolation($"safe|{problem.Split(' ')[0]}|{shaped}|{size}", problem);
            }
            foreach ((string category, string name, string text) in EdgeProblems())
            {
                SurfaceViolation($"{category}|{name}|{shaped}|{size}", text);
            }
        }

        /// <summary>
        /// The pairs that the kit's own rules put together on purpose, so the cover sweep reads
        /// them as the contact they are drawn as: the stock sheet with its pill, and with its
        /// handle tab, each within a share of the other's height.
        /// </summary>
        private static bool StockMeetsByDesign(VisualElement a, VisualElement b, Rect overlap)
        {
            (string an, string bn) names = (a.name, b.name);
            // Named returns whichever of a and b carries the name, and Is matches the pair in
            // either order.
            VisualElement Named(string name) => a.name == name ? a : b;
            bool Is(string x, string y) => (names.an == x && names.bn == y) || (names.an == y && names.bn == x);
            // For the pill, the allowed width is half the pill's height plus ClickRiseRatio: a 40
            // pt pill may share up to 20 pt plus that slack.
            if (Is("frame-stock", "frame-pill"))
                return overlap.width <= Named("frame-pill").layout.height / 2 + ClickRiseRatio;
            // For the handle, the limit is a fifth of the stock sheet's height plus
            // ClickRiseRatio, so a 200 pt sheet allows 40 pt. Only the overlap's width is limited;
            // its height does not enter either test.
            if (Is("frame-stock", "frame-stock-handle"))
                return overlap.width <= Named("frame-stock").layout.height * 0.20f + ClickRiseRatio;
            return false;
        }

        /// <summary>
        /// A surface that dismisses when tapped outside of it, per the registry record when there
        /// is one, else by its name. Their contact with other rows is the player's instruction,
        /// not arithmetic.
        /// </summary>
        private static bool LightDismiss(SeenSurface seen)
        {
            // A registry record, found by element, decides when one exists; only an unregistered
            // surface is judged by the substrings in its key.
            Surface recorded = Surfaces.Registered.FirstOrDefault(s => s.Element == seen.Element);
            return recorded != null ? recorded.Modality == SurfaceModality.LightDismiss : seen.Key.Contains("filter-menu") || seen.Key.Contains("hold-menu") || seen.Key.Contains("backdrop") || seen.Key.Contains("dev-popover");
        }

        /// <summary>
        /// A surface something opened rather than one the situation shows on its own: the
        /// overlay's and the dialogs', a dismiss-by-tap surface, or a page.
        /// </summary>
        private static bool Opened(SeenSurface seen)
        {
            // Overlay and dialog rows always count as opened, whatever their name.
            if (seen.Layer == "overlay" || seen.Layer == "dialog") return true; // callouts, the overlay bars, a site's dialogs
            // A page counts when a name starting with "page-" follows the layer's slash in the
            // key.
            return LightDismiss(seen) || seen.Key.Contains("/page-");
        }

        /// <summary>
        /// Whether this element or any ancestor dismisses by a tap outside it — a point
        /// over the planet lands on the input blocker behind such a window.
        /// </summary>
        private static bool InsideLightDismiss(VisualElement element)
        {
            // The walk starts at the element itself. At each level a registry record decides if
            // there is one; otherwise a name or class listed in LightDismissNames does.
            for (VisualElement probe = element; probe != null; probe = probe.parent)
            {
                Surface recorded = Surfaces.Registered.FirstOrDefault(s => s.Element == probe);
                if (recorded != null ? recorded.Modality == SurfaceModality.LightDismiss : LightDismissNames.Any(n => probe.name == n || probe.ClassListContains(n)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps a layout pair to its label: no touch is desktop whatever the tablet flag says,
        /// touch without tablet is phone, and touch with tablet is tablet.
        /// </summary>
        private static string LayoutName((bool touch, bool tablet) layout) => !layout.touch ? "desktop" : !layout.tablet ? "phone" : "tablet";

        // A sweep remembers whether the filter menu was open when it began, and reopens it for
        // each size; the menu's anchor is computed once, where it opens.
        private void SurfaceSweepStart() { sweepLayout = null; sweepMenu = bootstrap.Interface.FilterMenuOpen; }

        /// <summary>
        /// Runs before each size of a sweep. SurfaceSweepStart must come first, because it clears
        /// the remembered layout and records whether the menu was open.
        /// </summary>
        private System.Collections.IEnumerator SurfaceSizeStart(string state, string size)
        {
            Hud hud = bootstrap.Interface;
            (bool touch, bool tablet) layout = (InterfaceLayout.Touch, InterfaceLayout.Tablet);
            // The first size after SurfaceSweepStart has no previous layout, so only a change
            // between two sizes of one sweep can be reported.
            if (sweepLayout is { } previous && previous != layout && hud.FilterMenuOpen)
            {
                // A menu left open across a layout change stays where it was placed for the old shape.
                SurfaceViolation($"layout|filter-menu|{state}|{size}", $"the filter menu stayed open from the {LayoutName(previous)} layout into the {LayoutName(layout)} layout, at the place computed for the other");
            }
            sweepLayout = layout;
            // The menu is reopened only when the sweep began with it open. On touch it opens
            // anchored to the frame-collect cell, and on desktop it opens with no anchor.
            if (sweepMenu && !hud.FilterMenuOpen)
            {
                hud.OpenFilterMenu(Verb.Collect, InterfaceLayout.Touch ? FrameCell("frame-collect") : null);
                yield return Frames(4);
            }
        }

        /// <summary>Whether one element contains the other.</summary>
        private static bool Nested(VisualElement a, VisualElement b)
        {
            // The walk starts at the element itself, so an element counts as nested in itself.
            for (VisualElement p = a; p != null; p = p.parent) if (p == b) return true;
            for (VisualElement p = b; p != null; p = p.parent) if (p == a) return true;
            return false;
        }

        /// <summary>Press one interface button the way this run presses them: a touch there, a mouse click on the box.</summary>
        private System.Collections.IEnumerator SurfacePress(VisualElement element, string what)
        {
            // On touch, a non-Button element, or any element when there is no controller, gets a
            // real tap. Other touches go through TapInterface and mouse runs through PlayerClick,
            // and a null element on touch also ends up in TapInterface.
            if (playTouch && element != null)
            {
                // Anything but a Button, or a Button with no site to route through: a real
                // touch exactly where a finger would land, and the finger must pick it.
                if (!(element is Button) || bootstrap.Controller == null)
                {
                    Vector2 point = PanelCenter(element);
                    VisualElement picked = element.panel.Pick(RuntimePanelUtils.ScreenToPanel(element.panel, new Vector2(point.x, Screen.height - point.y)));
                    bool found = false;
                    // The pick passes when the picked element or any of its ancestors is the
                    // target, so landing on a child inside the button still counts.
                    for (VisualElement p = picked; p != null && !found; p = p.parent) found = p == element;
                    Check(found, $"a finger on {what} picks it (picked {SurfaceName(picked)} at {point})");
                    // The tap is sent even when the pick check failed, then four frames pass
                    // before the coroutine returns.
                    yield return Tap(NextInterfaceTouch(), point);
                    yield return Frames(4);
                    yield break;
                }
            }
            if (playTouch)
            {
                // On a phone the kit's own path carries each surface's gestures and its closing rule.
                yield return TapInterface(element, what);
            }
            else
            {
                yield return PlayerClick(element, what);
            }
            // Every path that does not return early waits four frames after the press.
            yield return Frames(4);
        }
        /// <summary>
        /// An interface element by name, as a player would find it: shown and clickable right now.
        /// A hidden name first — a control owned by a window that never opens — is not the
        /// same control, and must not stand in for it.
        /// </summary>
        private VisualElement VisibleNamed(string name)
        {
            // The first element that has the name, is shown and has a clickable point wins; a
            // same-named element that fails either test is passed over.
            return InterfaceElementAny(e => e.name == name && SurfaceShown(e) && InterfaceClick.PointOn(e).HasValue);
        }

        /// <summary>
        /// A button the player CANNOT reach is a failed expectation that must say what was
        /// found: when the name exists but is out of reach, the log says whether it shows and
        /// why no point on it can be clicked.
        /// </summary>
        private VisualElement VisibleNamedOrWhy(string name)
        {
            VisualElement found = VisibleNamed(name);
            if (found == null)
            {
                // The fallback search ignores reach only to explain the failure in the log; the
                // method still returns null.
                VisualElement hidden = InterfaceElementAny(e => e.name == name);
                if (hidden != null) UnityEngine.Debug.Log($"SelfTest: {name} is out of reach: shown {SurfaceShown(hidden)}, {InterfaceClick.WhyNot(hidden)}");
            }
            return found;
        }

        private VisualElement SeedBankControl()
        {
            // Mouse runs look for the seed-bank-button class, while touch runs look for the
            // frame-bank element by name and log why when it is out of reach.
            return !playTouch
                ? InterfaceElementAny(e => e.ClassListContains("seed-bank-button") && SurfaceShown(e) && InterfaceClick.PointOn(e).HasValue)
                : VisibleNamedOrWhy("frame-bank");
        }

        /// <summary>The field's two surfaces the harness reads flags on — the (i) button, and Collect's own filter gear.</summary>
        private System.Collections.IEnumerator OpenFieldSurfaces()
        {
            Hud hud = bootstrap.Interface;
            // The mouse run opens the (i) strip; the touch run leaves it.
            if (!playTouch && !hud.DebugStripShown)
            {
                // The (i) button gets up to three seconds to appear, the press looks it up by name
                // again, and the strip then gets two seconds to open.
                yield return WaitFor(() => VisibleNamed("debug-info-button") is not null, 3f);
                yield return SurfacePress(VisibleNamed("debug-info-button"), "the (i) button");
                yield return WaitFor(() => hud.DebugStripShown, 2f);
                Check(hud.DebugStripShown, "the (i) button opens the extra debug strip");
            }
            // Stock Collect has no gear, so the filter menu is opened only where the gear is.
            if (!Hud.Frame5 && !hud.FilterMenuOpen)
            {
                // The gear is pressed only when Hud.Frame5 is off and the menu is not already
                // open, and the menu gets two seconds to open before the check.
                yield return SurfacePress(VisibleNamed("collect-filter-gear"), "Collect's filter gear");
                yield return WaitFor(() => hud.FilterMenuOpen, 2f);
                Check(hud.FilterMenuOpen, "Collect's gear opens its filter menu");
            }
            // A three-second toast carrying a problem text is raised, and six frames let it lay
            // out before the caller reads the screen.
            hud.Toast.Show(GameText.Problem("pending actions"), 3f);
            yield return Frames(6);
        }

        /// <summary>
        /// The band, if it is up: Stop on the chip ends the follow, and the chip goes — pressed
        /// where a pointer reaches it, so a chip that is drawn but cannot be reached fails.
        /// </summary>
        private System.Collections.IEnumerator StopFollowOnChip()
        {
            Hud hud = bootstrap.Interface;
            // Only the mouse run does this, and only after a band follow was started; otherwise
            // the coroutine ends at once.
            if (!playTouch && bandFollowStarted)
            {
                VisualElement chipStop = InterfaceElementAny(e => e.ClassListContains("follow-stop") && SurfaceShown(e) && InterfaceClick.PointOn(e).HasValue);
                // A second search without the reach test runs only when no reachable Stop was
                // found. This lets the failure say whether no Stop shows at all or why the Stop
                // that does show cannot be clicked.
                VisualElement seenStop = chipStop == null ? InterfaceElementAny(e => e.ClassListContains("follow-stop") && SurfaceShown(e)) : null;
                string why = chipStop != null ? "" : seenStop == null ? " (no Stop shows)" : " (" + InterfaceClick.WhyNot(seenStop) + ")";
                Check(chipStop != null, "the Following chip's Stop shows where a pointer reaches it" + why);
                if (chipStop != null)
                {
                    yield return SurfacePress(chipStop, "Stop on the Following chip");
                    // Waits up to two seconds for the follow to end, then forces a refresh and
                    // four frames so the chip's removal is laid out before the final check.
                    yield return WaitFor(() => !bootstrap.CameraController.Following, 2f);
                    hud.ForceRefresh();
                    yield return Frames(4);
                    Check(!bootstrap.CameraController.Following && !hud.FollowChipShown, "Stop on the Following chip ends the follow, and the chip goes");
                }
            }
        }
    }
}
