/*
 * Draws a glowing, pulsing ring with an outward ripple around a UI element or a given world box.
 * Mark, Of and Unmark find or create one halo per target among a layer's children. Each frame the
 * owner calls Tick, which stores the time and runs Follow to measure the target in world space and
 * clip it to enclosing scroll viewports. Follow then writes the halo's absolute box, Reach pixels
 * larger on every side, and Tick requests a repaint. Draw builds meshes from the fields Follow
 * left: the steady bands from Rings and the moving wave from RippleRings.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// A lit ring drawn around what the tutorial is showing.
    /// <para>
    /// The ring follows the outline of its target, rounded corners included, and is drawn outside it, so the
    /// target itself stays uncovered.
    /// </para>
    /// <para>
    /// The ring is a stack of bands, each a distance out from the target's edge with its own colour, so the
    /// light thins out with distance. A slow pulse makes it breathe, and a ripple runs out through it.
    /// </para>
    /// </summary>
    public sealed class TutorialHalo : VisualElement
    {
        /// <summary>Class of the layer the rings are placed on.</summary>
        public const string LayerClass = "halo-layer";

        /// <summary>Period of the pulse the ring breathes on, and of the ripple that runs through it.</summary>
        public const float Period = 1.2f;

        /// <summary>How far the ring's own box reaches past its target on every side, in pixels: the room the
        /// bands are drawn in.</summary>
        public const float Reach = 28;

        /// <summary>Distance from the target's edge to where the dark inner line ends.</summary>
        public const float DeepLine = 1.8f;

        /// <summary>Distance from the target's edge to where the bright face ends and the tail begins.</summary>
        public const float Edge = 4.4f;

        /// <summary>Corner radius given to a square-cornered target that shows a background picture.</summary>
        public const float PictureCorner = 8;

        /// <summary>What is lit, given rather than looked up, for a <see cref="Frame"/>d halo.</summary>
        Rect framedWorld;
        /// <summary>
        /// Applied to all four corners of the framed box.
        /// </summary>
        float framedRadius;
        /// <summary>
        /// Its display, opacity and enclosing scroll viewports decide whether and how strongly a
        /// framed ring shows.
        /// </summary>
        VisualElement framedHolder;

        /// <summary>
        /// Private, so a halo with a target comes only from Mark, which also adds it to a layer and
        /// places it at once.
        /// </summary>
        TutorialHalo(VisualElement target)
        {
            Target = target;
            name = "tutorial-halo";
            // The halo never takes pointer events, so they reach whatever lies beneath it.
            pickingMode = PickingMode.Ignore;
            AddToClassList("tutorial-halo");
            //Absolute, so that the halo's box is ours to write.
            style.position = Position.Absolute;
            // Draw runs whenever this element's content is regenerated, which Tick asks for every
            // frame.
            generateVisualContent += Draw;
        }

        /// <summary>A ring with no target of its own, given its shape by <see cref="Frame"/>.</summary>
        public TutorialHalo()
            : this(null)
        {
        }

        /// <summary>The element this ring rings, and <c>null</c> for one given its shape by
        /// <see cref="Frame"/>.</summary>
        public VisualElement Target { get; }

        /// <summary>Draws a ring around <paramref name="target"/>, placed on <paramref name="layer"/>; a ring
        /// already there is reused.</summary>
        public static TutorialHalo Mark(VisualElement target, VisualElement layer)
        {
            // At most one halo per target per layer: a repeated Mark returns the one already there
            // instead of stacking a second.
            if (Of(target, layer) is { } existing)
                return existing;
            var halo = new TutorialHalo(target);
            layer.Add(halo);
            // Follow shows nothing without a parent, so it runs only after the Add, placing the
            // ring before its first frame.
            halo.Follow();
            return halo;
        }

        /// <summary>Stops ringing <paramref name="target"/>.</summary>
        public static void Unmark(VisualElement target, VisualElement layer) =>
            Of(target, layer)?.RemoveFromHierarchy();

        /// <summary>The halo ringing <paramref name="target"/> on <paramref name="layer"/>, or <c>null</c>.</summary>
        public static TutorialHalo Of(VisualElement target, VisualElement layer)
        {
            // A null target or layer, including a panel with no element of LayerClass, yields
            // null.
            if (target == null || layer == null)
                return null;
            // Only the layer's direct children are searched.
            foreach (var child in layer.Children())
                if (child is TutorialHalo halo && halo.Target == target)
                    return halo;
            return null;
        }

        /// <summary>The halo ringing <paramref name="target"/> on the halo layer of its panel, or <c>null</c>.</summary>
        public static TutorialHalo Of(VisualElement target) =>
            Of(target, target?.panel?.visualTree?.Q(null, LayerClass));

        /// <summary>Rings the given world box with the given corner radius, shown as long as
        /// <paramref name="holder"/> is.</summary>
        public void Frame(Rect worldBox, float radius, VisualElement holder)
        {
            // Follow reads these three fields only while Target is null. The box is shown only
            // once the halo has a parent on the holder's panel.
            framedWorld = worldBox;
            framedRadius = radius;
            framedHolder = holder;
            Follow();
        }

        /// <summary>Per frame: keep the ring where its target is, and keep it breathing.</summary>
        public void Tick(float now)
        {
            // Draw reads this time for the pulse and ripple, so both follow the caller's clock.
            time = now;
            Follow();
            // A repaint is requested even when the box has not moved, since the bands change with
            // time.
            MarkDirtyRepaint();
        }

        void Follow()
        {
            // A framed halo borrows its holder for the visibility test, so hiding the holder hides
            // the ring.
            var target = Target ?? framedHolder;
            var box = Rect.zero;
            var radii = Vector4.zero;
            float lean = 0, opacity = 0;
            Rect inset = Rect.zero;
            // Off a panel, or on a different panel from the target, the opacity stays zero and the
            // halo hides.
            if (parent != null && target?.panel != null && target.panel == panel)
                opacity = Showing(target, out inset);
            // Below this opacity the ring is hidden rather than drawn faintly.
            if (opacity > 0.01f)
            {
                Rect raw;
                if (Target is not null)
                {
                    var (local, weights) = Outline(Target);
                    var centre = Target.LocalToWorld(local.center);
                    //How a unit of the target's own width and height each come out in world pixels.
                    var across = (Target.LocalToWorld(local.center + Vector2.right) - centre).magnitude;
                    var up = (Target.LocalToWorld(local.center + Vector2.up) - centre).magnitude;
                    // An axis-aligned box around the target's world centre: at a world scale of 2,
                    // a local 50 by 20 outline becomes 100 by 40 pixels.
                    raw = new Rect(centre.x - local.width * across / 2, centre.y - local.height * up / 2,
                        local.width * across, local.height * up);
                    // Radii and lean are scaled by the horizontal factor only.
                    radii = weights * across;
                    // A plate 40 high gives a lean of 22 local units before this scaling.
                    lean = Lean(Target) * across;
                }
                else
                {
                    // A framed box is taken as given, with one radius on every corner and no lean.
                    raw = framedWorld;
                    radii = Vector4.one * framedRadius;
                }
                //Cut at the scroll viewports the target is seen through.
                box = Rect.MinMaxRect(Mathf.Max(raw.xMin, inset.xMin), Mathf.Max(raw.yMin, inset.yMin),
                    Mathf.Min(raw.xMax, inset.xMax), Mathf.Min(raw.yMax, inset.yMax));
                //A cut box drops the lean, which would otherwise hang out past it.
                if (box != raw)
                    lean = 0;
                // Written negated so that NaN fails too; an empty intersection with a viewport
                // gives a negative width, which also hides the ring.
                if (!(box.width >= 1) || !(box.height >= 1) || float.IsNaN(box.x) || float.IsNaN(box.y))
                    opacity = 0;
            }
            var shown = opacity > 0.01f;
            // Display is written only when the shown state flips; placedShown starts true to match
            // an element's default Flex display.
            if (shown != placedShown)
            {
                placedShown = shown;
                style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (!shown)
            {
                drawn = Rect.zero;
                return;
            }
            // placedOpacity starts at -1, so the first shown frame always writes its opacity.
            if (Mathf.Abs(opacity - placedOpacity) > 0.005f)
            {
                placedOpacity = opacity;
                style.opacity = opacity;
            }
            // The halo is positioned in its parent's space, so the box is converted there before
            // it grows.
            var at = parent.WorldToLocal(box);
            // A 100 by 40 target gives a 156 by 96 halo.
            var expanded = new Rect(at.x - Reach, at.y - Reach, at.width + 2 * Reach, at.height + 2 * Reach);
            //The rect is only re-written past a small epsilon: writing the same value still dirties the
            //panel, and the halo follows its target every frame.
            if (!Near(expanded, placed))
            {
                // placed starts as NaN, and NaN is never near anything, so the first shown frame
                // always writes the box.
                placed = expanded;
                style.left = expanded.x;
                style.top = expanded.y;
                style.width = expanded.width;
                style.height = expanded.height;
            }
            // In the halo's own space the target sits at (Reach, Reach) with its own size, which
            // is what Band draws around.
            drawn = new Rect(Reach, Reach, at.width, at.height);
            //Per-corner radii stay within half of the smaller dimension.
            var half = Mathf.Min(at.width, at.height) / 2;
            // A 100 by 40 box caps every radius at 20, so an asked-for 30 becomes 20.
            drawnRadii = new Vector4(Mathf.Min(radii.x, half), Mathf.Min(radii.y, half),
                Mathf.Min(radii.z, half), Mathf.Min(radii.w, half));
            drawnLean = lean;
        }

        static bool Near(Rect a, Rect b) =>
            Mathf.Abs(a.x - b.x) < 0.05f && Mathf.Abs(a.y - b.y) < 0.05f
            && Mathf.Abs(a.width - b.width) < 0.05f && Mathf.Abs(a.height - b.height) < 0.05f;

        /// <summary>How much of <paramref name="element"/> is shown: the product of its opacity and every
        /// ancestor's, and zero if it is hidden or any of them is not displayed. <paramref name="clip"/> is the
        /// intersection of the viewports of the scroll views it sits in.</summary>
        public static float Showing(VisualElement element, out Rect clip)
        {
            // Starts unbounded, so an element in no scroll view leaves the target's box unclipped
            // when Follow intersects with it.
            clip = Rect.MinMaxRect(float.MinValue, float.MinValue, float.MaxValue, float.MaxValue);
            if (element.resolvedStyle.visibility == Visibility.Hidden)
                return 0;
            var opacity = 1f;
            // The element itself is included, and opacities multiply: 0.5 on the element under a
            // 0.4 ancestor gives 0.2.
            for (var node = element; node != null; node = node.hierarchy.parent)
            {
                var on = node.resolvedStyle;
                if (on.display == DisplayStyle.None)
                    return 0;
                opacity *= on.opacity;
                //Cut by the viewport of every scroll view it sits in.
                if (node != element && node is ScrollView view && view.contentViewport is { } kept
                    && !float.IsNaN(kept.worldBound.x) && !float.IsNaN(kept.worldBound.width))
                {
                    // A scroll view being ringed is not clipped by its own viewport, and a
                    // viewport whose bound is still NaN is skipped rather than voiding the clip.
                    var area = kept.worldBound;
                    clip = Rect.MinMaxRect(Mathf.Max(clip.xMin, area.xMin), Mathf.Max(clip.yMin, area.yMin),
                        Mathf.Min(clip.xMax, area.xMax), Mathf.Min(clip.yMax, area.yMax));
                }
            }
            return opacity;
        }

        /// <summary>
        /// Runs from 0 to 1 and back once per Period: 0.5 at time 0, 1 at 0.3 s, 0 at 0.9 s.
        /// </summary>
        public static float Pulse(float now) => 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * now / Period);

        /// <summary>
        /// A sawtooth from 0 up to just under 1 each Period: at 1.5 s it is 0.25.
        /// </summary>
        public static float Ripple(float now) => Mathf.Repeat(now / Period, 1f);

        /// <summary>The box the ring goes around, in <paramref name="target"/>'s own space, and its corner radii
        /// (top left, top right, bottom right, bottom left).</summary>
        public static (Rect box, Vector4 radii) Outline(VisualElement target)
        {
            // A tab with a laid-out plate is ringed around that plate; any other such button is
            // ringed as a circle.
            if (target is RoundButton round)
            {
                var plate = TabPlate(round);
                if (plate != null)
                {
                    // At most 9, or a third of the plate height when that is smaller: a plate 21
                    // high gives 7.
                    var corner = Mathf.Min(9, plate.layout.height / 3);
                    if (TabShapeShows(plate))
                        return (plate.layout, new Vector4(corner, corner, 0, 0));
                    var plateStyle = plate.resolvedStyle;
                    var plateHalf = Mathf.Min(plate.layout.width, plate.layout.height) / 2;
                    return (plate.layout, new Vector4(Mathf.Min(plateStyle.borderTopLeftRadius, plateHalf),
                        Mathf.Min(plateStyle.borderTopRightRadius, plateHalf),
                        Mathf.Min(plateStyle.borderBottomRightRadius, plateHalf),
                        Mathf.Min(plateStyle.borderBottomLeftRadius, plateHalf)));
                }
                // A circle of Diameter centred in the Touch square: Touch 48 and Diameter 36 give
                // a box at (6, 6), 36 across, every radius 18.
                var diameter = round.Diameter;
                var margin = (round.Touch - diameter) / 2;
                return (new Rect(margin, margin, diameter, diameter), Vector4.one * (diameter / 2));
            }
            var width = target.layout.width;
            var height = target.layout.height;
            // Before layout the size is NaN; the zero box returned here makes Follow hide the
            // ring.
            if (float.IsNaN(width) || float.IsNaN(height))
                return (Rect.zero, Vector4.zero);
            var half = Mathf.Min(width, height) / 2;
            var box = new Rect(0, 0, width, height);
            var resolved = target.resolvedStyle;
            var radii = new Vector4(Mathf.Min(resolved.borderTopLeftRadius, half),
                Mathf.Min(resolved.borderTopRightRadius, half),
                Mathf.Min(resolved.borderBottomRightRadius, half),
                Mathf.Min(resolved.borderBottomLeftRadius, half));
            // A background texture, sprite or vector image on a square-cornered target gives every
            // corner PictureCorner, capped at half the smaller side.
            var image = resolved.backgroundImage;
            //A square-cornered picture still gets a card's corner.
            if (radii == Vector4.zero
                && (image.texture != null || image.sprite != null || image.vectorImage != null))
                radii = Vector4.one * Mathf.Min(PictureCorner, half);
            return (box, radii);
        }

        /// <summary>The laid-out plate of an assignment tab, or <c>null</c>.</summary>
        static VisualElement TabPlate(RoundButton round)
        {
            // Needs the tab class and a plate child of nonzero laid-out size; otherwise Outline
            // falls back to the circle.
            if (!round.ClassListContains("fr5-assign-tab"))
                return null;
            var plate = round.Q(null, "fr5-assign-plate");
            return plate != null && plate.layout.width > 0 && plate.layout.height > 0 ? plate : null;
        }

        /// <summary>Whether the tab's own shape is showing on <paramref name="plate"/>.</summary>
        static bool TabShapeShows(VisualElement plate)
        {
            var shape = plate.Q("frame5-assign-shape");
            return shape != null && shape.resolvedStyle.display != DisplayStyle.None
                && shape.resolvedStyle.visibility == Visibility.Visible;
        }

        /// <summary>How far the ring's sides lean in at the top, for a tab whose shape is showing; zero
        /// otherwise.</summary>
        public static float Lean(VisualElement target) =>
            target is RoundButton round && TabPlate(round) is { } plate && TabShapeShows(plate)
                ? plate.layout.height * 0.55f
                : 0;

        /// <summary>The breathing ring's bands, each a distance out from the target's edge and the colour there.
        /// <paramref name="pulse"/>, from 0 to 1, brightens the face and lengthens and strengthens the tail.</summary>
        public static List<(float reach, Color color)> Rings(float pulse)
        {
            // Keeps the colour's red, green and blue and replaces its alpha.
            static Color Alpha(Color color, float alpha) => new(color.r, color.g, color.b, alpha);
            // The edge is Directive.Color darkened 35 percent towards black; the face is lightened
            // from 20 to 60 percent towards white as the pulse rises.
            var edge = Color.Lerp(Directive.Color, Color.black, 0.35f);
            var face = Color.Lerp(Directive.Color, Color.white, Mathf.Lerp(0.2f, 0.6f, pulse));
            var reach = Mathf.Lerp(0.5f, 0.85f, pulse);
            // The last band sits at 14.2 at pulse 0 and at 25.4 at pulse 1, inside Reach.
            var tail = Mathf.Lerp(7f, 15f, pulse);
            // Reaches must rise from first to last, since Band treats the last as the farthest;
            // colours blend linearly between neighbouring bands across each quad.
            return new()
            {
                (0, Alpha(edge, 0.55f)),
                (0.8f, edge),
                (DeepLine, edge),
                (2.4f, face),
                (Edge, face),
                (Edge + 0.25f * tail, Alpha(Directive.Color, reach)),
                (Edge + 0.6f * tail, Alpha(Directive.Color, 0.4f * reach)),
                (Edge + 1f * tail, Alpha(Directive.Color, 0.12f * reach)),
                (Edge + 1.4f * tail, Alpha(Directive.Color, 0f)),
            };
        }

        /// <summary>One ripple's bands: a wave that runs out from the target, easing off as it goes, and fades
        /// away on the way.</summary>
        public static List<(float reach, Color color)> RippleRings(float ripple)
        {
            // An ease-out: at ripple 0.5 eased is 0.75, so the front sits at 4.4 + 15.45 = 19.85.
            var eased = 1 - (1 - ripple) * (1 - ripple);
            var front = Edge + 20.6f * eased;
            // Half-width of the wave, narrowing from 2.4 to 1.2 as it travels.
            var reach = Mathf.Lerp(2.4f, Period, ripple);
            var face = Color.Lerp(Directive.Color, Color.white, 0.35f);
            // At 0.75 at the start, 0.1875 halfway and 0 at the end, the wave is already invisible
            // when Ripple wraps back to 0.
            var alpha = 0.75f * (1 - ripple) * (1 - ripple);
            // Clear on both sides and brightest at the front, so the wave shows as a thin lit
            // line.
            return new()
            {
                (front - reach, new Color(face.r, face.g, face.b, 0)),
                (front, new Color(face.r, face.g, face.b, alpha)),
                (front + reach, new Color(face.r, face.g, face.b, 0)),
            };
        }

        void Draw(MeshGenerationContext context)
        {
            // Follow leaves drawn empty while the ring is hidden, so nothing is drawn then.
            if (drawn.width < 1 || drawn.height < 1)
                return;
            Band(context, drawn, drawnRadii, Rings(Pulse(time)), drawnLean);
            // The ripple is drawn second, over the steady bands.
            Band(context, drawn, drawnRadii, RippleRings(Ripple(time)), drawnLean);
        }

        /// <summary>
        /// Last time given to Tick, and zero before the first Tick.
        /// </summary>
        float time;

        float placedOpacity = -1f;
        bool placedShown = true;
        Rect placed = new(float.NaN, float.NaN, float.NaN, float.NaN);
        /// <summary>
        /// The target's box in the halo's own space.
        /// </summary>
        Rect drawn;

        /// <summary>The per-corner radii the ring is drawn with.</summary>
        Vector4 drawnRadii;
        /// <summary>
        /// Lean in the halo's pixels, zero when the box was clipped.
        /// </summary>
        float drawnLean;

        static void Band(MeshGenerationContext context, Rect box, Vector4 radii,
            List<(float reach, Color color)> rings, float lean = 0)
        {
            // Corner sampling is sized for this outermost reach.
            var far = rings[^1].reach;
            //Each sample along the outline: its corner's centre, the direction out from that centre, and the
            //corner's radius.
            var corners = new List<(Vector2 centre, Vector2 direction, float radius)>();
            //The sides lean in by up to this much at the top.
            var lift = Mathf.Clamp(lean, 0, box.width / 2 - 1);
            void Corner(Vector2 centre, float radius, float from, float span)
            {
                // Arc length of the outermost band at this corner: radius 10, far 25.4 and a 90
                // degree span give about 55.6 pixels, so 23 steps of about 2.4.
                var quarter = (radius + far) * span * Mathf.Deg2Rad;
                // At least 3 steps, so even a zero-radius corner fans out enough to round the
                // outer bands.
                var steps = Mathf.Clamp(Mathf.CeilToInt(quarter / 2.5f), 3, 24);
                // Both ends are kept, so the quad from one corner's last sample to the next
                // corner's first spans a straight side.
                for (var k = 0; k <= steps; k++)
                {
                    var angle = (from + span * k / steps) * Mathf.Deg2Rad;
                    corners.Add((centre, new(Mathf.Cos(angle), Mathf.Sin(angle)), radius));
                }
            }
            // Inward shift of a side at height z: the full lift at the top edge, falling to zero
            // at the bottom.
            float In(float z) => box.height > 0 ? lift * (box.yMax - z) / box.height : 0;
            //The slant of the leaning sides, which the corners' arcs turn through.
            var angle = lift > 0 ? Mathf.Rad2Deg * Mathf.Atan2(lift, box.height) : 0f;
            // A circle touching a side tilted by this angle sits 1/cos of it further across: lift
            // 22 on a box 40 high gives about 28.8 degrees and a factor of about 1.14.
            var slant = 1 / Mathf.Cos(angle * Mathf.Deg2Rad);
            // With y down the four arcs run 180+angle to 270, 270 to 360-angle, 360-angle to 450
            // and 90 to 180+angle, together one full turn.
            Corner(new(box.xMin + In(box.yMin + radii.x) + radii.x * slant, box.yMin + radii.x), radii.x,
                180f + angle, 90 - angle);
            Corner(new(box.xMax - In(box.yMin + radii.y) - radii.y * slant, box.yMin + radii.y), radii.y,
                270, 90 - angle);
            Corner(new(box.xMax - In(box.yMax - radii.z) - radii.z * slant, box.yMax - radii.z), radii.z,
                360 - angle, 90 + angle);
            Corner(new(box.xMin + In(box.yMax - radii.w) + radii.w * slant, box.yMax - radii.w), radii.w,
                90, 90 + angle);
            var sides = corners.Count;
            // Band k's sample i sits at k * sides + i; at most 100 samples over nine bands stays
            // well inside ushort indices.
            var vertices = new Vertex[sides * rings.Count];
            for (var k = 0; k < rings.Count; k++)
                for (var i = 0; i < sides; i++)
                {
                    var (centre, direction, radius) = corners[i];
                    // Pushed out from the corner centre by the radius plus the band's reach, so
                    // every band runs parallel to the rounded outline.
                    var position = centre + direction * (radius + rings[k].reach);
                    vertices[k * sides + i] =
                        new()
                        {
                            position = new(position.x, position.y, Vertex.nearZ),
                            tint = rings[k].color,
                        };
                }
            //Two triangles per quad between neighbouring rings, each wound the same way.
            var indices = new ushort[(rings.Count - 1) * sides * 6];
            var count = 0;
            for (var k = 0; k + 1 < rings.Count; k++)
                for (var i = 0; i < sides; i++)
                {
                    var inner = k * sides + i;
                    // The modulo wraps the last sample to the first, closing the loop.
                    var innerNext = k * sides + (i + 1) % sides;
                    var outer = (k + 1) * sides + i;
                    var outerNext = (k + 1) * sides + (i + 1) % sides;
                    Triangle(vertices, indices, ref count, outer, outerNext, innerNext);
                    Triangle(vertices, indices, ref count, outer, innerNext, inner);
                }
            // One allocation holds exactly the vertices and indices filled above.
            var mesh = context.Allocate(vertices.Length, indices.Length);
            mesh.SetAllVertices(vertices);
            mesh.SetAllIndices(indices);
        }

        static void Triangle(Vertex[] vertices, ushort[] indices, ref int k, int a, int b, int c)
        {
            var p = (Vector2)vertices[a].position;
            var q = (Vector2)vertices[b].position;
            var r = (Vector2)vertices[c].position;
            // The 2D cross product's sign gives the turn of a, b, c: zero or positive keeps b then
            // c and negative swaps them, whatever order the caller passed.
            var sign = (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);
            indices[k++] = (ushort)a;
            indices[k++] = (ushort)(sign >= 0 ? b : c);
            indices[k++] = (ushort)(sign >= 0 ? c : b);
        }
    }
}
