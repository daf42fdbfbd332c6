/*
 * Builds and paints the textured frame ring as UI Toolkit mesh geometry. Fit records the screen
 * size and asks DisplayShapes for the current shape. It then has FrameOutline.Build turn the
 * depths from BandsOf and the edge from HousingEdge into a ring of sections, and requests a
 * repaint. Draw groups consecutive sections by wall and passes each run to DrawRun, which builds a
 * strip of three vertices per section, textured through Uv. Top and bottom runs then call
 * BlendMoss to carry their texture, fading, around each corner. Nothing draws until Fit has run at
 * least once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // The storybook's frame as one band of walls around the play space: a rail down each edge, the
    // cross-beam along the top and a sill along the bottom. No interface lives here, and taps pass
    // straight through it.
    //
    // Each wall is textured from its own sheet (beam, sill, left rail, right rail), which holds the
    // wood body plus a transparent fringe. FrameOutline supplies the wall sections in screen space;
    // this file maps the matching texture onto each wall, and along the top and bottom walls blends
    // the corners into the crossing wall with vertex alpha so there is no seam at the mitre.
    public sealed class FrameBand : VisualElement
    {
        public const float BeamMoss = 14f;          // fringe depth of the warm cross-beam, at most
        public const float PostMossStart = 0.36f;   // where a rail's fringe begins, across its width
        public const float SillMossStart = 0.3f;    // where the sill's fringe begins, across its depth
        /// <summary>
        /// Rail and sill depths in points for phones and the tablet sill depth, read by BandsOf;
        /// the tablet rail depth is written inline there.
        /// </summary>
        public const float PhonePost = 18f;
        public const float PhoneSill = 11f;
        public const float TabletSill = 30f;
        public const float MossBlend = 20f;         // arc over which a corner fades into the crossing wall

        readonly bool lintel;           // this wall carries the sill texture along the top as well
        readonly Texture2D beam, sill, postLeft, postRight; // walls of the storybook frame sheet
        /// <summary>
        /// The ring from FrameOutline.Build, replaced wholesale on every Fit; Draw and BlendMoss
        /// treat its last entry as closing the ring, so only Count - 1 entries are distinct
        /// corners.
        /// </summary>
        List<FrameOutline.Section> sections;
        float width, height;            // the screen, for texturing the walls proportionally
        DisplayShape shape;             // which geometry this is drawn for - a panel reports its cutout
        /// <summary>
        /// Static, so it is shared by every band: a second band fitted to the same source logs
        /// nothing.
        /// </summary>
        static string loggedSource;     // the display source last logged, so each change logs once

        // The closed perimeter this wall is cut from, for clearance checks. Null until first fitted.
        public IReadOnlyList<FrameOutline.Section> Sections => sections;

        public FrameBand(bool lintel)
        {
            this.lintel = lintel;

            // Ignore also keeps the band out of picking for its children, so the full-screen
            // element never swallows input meant for elements beneath it.
            pickingMode = PickingMode.Ignore; // drawn over the windows; taps pass straight through
            AddToClassList("fr5-band");
            style.position = Position.Absolute;
            style.left = 0; style.top = 0;

            beam = Load("UI/Storybook/beam");
            sill = Load("UI/Storybook/sill");
            postLeft = Load("UI/Storybook/post-left");
            postRight = Load("UI/Storybook/post-right");

            // Draw runs on each repaint, including ones requested by Fit through MarkDirtyRepaint.
            generateVisualContent += Draw;
        }

        // Runtime Resources lookup returns null rather than substituting a fake frame; a missing
        // texture is logged and its wall is simply not drawn.
        static Texture2D Load(string path)
        {
            var texture = Resources.Load<Texture2D>(path);
            if (texture == null)
                Debug.LogError("FrameBand: no texture at Resources/" + path + "; the frame's wood will not draw.");
            return texture;
        }

        public void Fit(float screenWidth, float screenHeight, float scale, bool tablet, float top)
        {
            // The size is kept in fields because Uv divides by it when mapping positions along a
            // wall to texture coordinates.
            width = screenWidth; height = screenHeight;
            style.width = width; style.height = height;
            shape = DisplayShapes.Current(width, height, scale);
            if (shape.Source != loggedSource)
            {
                loggedSource = shape.Source;
                Debug.Log(string.Format("Frame band: {0:0.#} x {1:0.#} pt follows {2}", width, height, shape.Source));
            }

            // Rebuilding here is the only place sections changes, so a band must be fitted again
            // after any resize or rotation before its drawing or its clearance checks match the
            // screen.
            sections = FrameOutline.Build(width, height, shape,
                BandsOf(tablet, lintel, top), HousingEdge(width, height, shape));
            MarkDirtyRepaint();
        }

        // The fixed ring dimensions: a rail down each side, the sill at the bottom and either the
        // sill again (on a lintel) or the given top depth at the top, each with its fringe.
        public static FrameOutline.Bands BandsOf(bool tablet, bool lintel, float top)
        {
            // Worked example for a phone with a top of 30: rails 18 with fringe 11.52, sill 11
            // with fringe 7.7, and a top of 30 with fringe min(14, 30) = 14; on a lintel the top
            // is 11 with fringe 7.7 instead.
            float post = tablet ? 42f : PhonePost;
            float sill = tablet ? TabletSill : PhoneSill;
            return new FrameOutline.Bands
            {
                Left = post, Right = post, Bottom = sill,
                Top = lintel ? sill : top,
                // The fringe is a flat frosted border along the inner side of each wall.
                FringeLeft = post * 0.64f, FringeRight = post * 0.64f,
                FringeBottom = sill * 0.7f, FringeTop = lintel ? sill * 0.7f : Mathf.Min(BeamMoss, top),
            };
        }

        // Where a window's corner sits against the frame, in this wall's screen space, for the
        // current display shape and orientation.
        public Vector2 LeafCorner(float size) => FrameOutline.LeafCorner(shape, width > height, size);

        // The edge a device's housing sits along in this orientation, for FrameOutline. Null for a
        // device without one; derived from the orientation rather than from which wall is
        // displaying, because the band only ever holds one orientation's geometry at a time.
        public static FrameOutline.Edge? HousingEdge(float width, float height, DisplayShape shape)
        {
            // A shape without a housing gives FrameOutline no edge to allow for, whatever the
            // orientation.
            if (!shape.HasHousing) return null;

            // Portrait: the housing sits at the top unless the device is held upside down. In the
            // simulator Unity keeps its Inspector orientation, so a simulated portrait counts as upright.
            if (width <= height)
            {
                // Only a real device held upside down moves the housing to the bottom; every other
                // portrait case returns Top.
                bool upsideDown = Screen.orientation == ScreenOrientation.PortraitUpsideDown
                    && !InterfaceLayout.Simulated.HasValue;
                return upsideDown ? FrameOutline.Edge.Bottom : FrameOutline.Edge.Top;
            }

            // In the simulator Unity keeps its Inspector orientation, so the split between the two
            // landscape cutouts has to come from the simulated device instead.
            var sim = InterfaceLayout.Simulated;
            // A simulated device named with the "-landscape-right" suffix puts the housing on the
            // right; any other simulated landscape name puts it on the left.
            if (sim.HasValue)
                return sim.Value.Name.EndsWith("-landscape-right")
                    ? FrameOutline.Edge.Right : FrameOutline.Edge.Left;
            // On a device, LandscapeRight maps to the right edge; LandscapeLeft, or any other
            // value reported while the screen is wider than tall, maps to the left.
            var on = Screen.orientation;
            return on == ScreenOrientation.LandscapeRight ? FrameOutline.Edge.Right : FrameOutline.Edge.Left;
        }

        void Draw(MeshGenerationContext context)
        {
            // Fewer than three sections cannot enclose anything, and null means Fit has not run
            // yet.
            if (sections == null || sections.Count < 3) return;

            int corners = sections.Count - 1;

            // Each wall is one strip of triangles and one texture. The side rails are drawn first
            // and the top and bottom walls over them, so their corner blends lie on top.
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 draws the Left and Right runs; pass 1 draws Top and Bottom, whose blends
                // must lie on top.
                bool cornersOverWalls = pass == 0;
                for (int first = 0; first < corners;)
                {
                    var edge = sections[first].Edge;
                    // Extends the run while the following sections keep the same wall, stopping
                    // before the closing entry.
                    int last = first;
                    while (last + 1 < corners && sections[last + 1].Edge == edge) last++;

                    bool atCorner = edge == FrameOutline.Edge.Left || edge == FrameOutline.Edge.Right;
                    // DrawRun receives last + 1 so the strip also reaches the first section of the
                    // next wall, leaving no gap at the joint.
                    if (atCorner == cornersOverWalls)
                        DrawRun(context, edge, first, last + 1);

                    first = last + 1;
                }
            }
        }

        void DrawRun(MeshGenerationContext context, FrameOutline.Edge edge, int first, int last)
        {
            // A lintel band uses the sill texture along the top instead of the beam.
            var texture = edge == FrameOutline.Edge.Top ? (lintel ? sill : beam)
                : edge == FrameOutline.Edge.Bottom ? sill
                : edge == FrameOutline.Edge.Left ? postLeft : postRight;
            // A missing texture has already been logged by Load; its wall and that wall's corner
            // blends are skipped.
            if (texture == null) return;

            // Where each texture's own fringe starts, across the wall.
            float blendStart = edge == FrameOutline.Edge.Top && !lintel ? 0.53333336f
                : edge == FrameOutline.Edge.Left || edge == FrameOutline.Edge.Right
                    ? PostMossStart : SillMossStart;
            // Worked example: a run of 5 sections allocates 15 vertices and 4 × 12 = 48 indices,
            // four triangles for each pair of neighbouring sections.
            int sectionCount = last - first + 1;
            var mesh = context.Allocate(sectionCount * 3, (sectionCount - 1) * 12, texture);
            var region = mesh.uvRegion;

            // The wall's atlas region maps onto the wall as drawn on screen:
            //   top    – along / width,      V falls from outer to inner (rises on a lintel)
            //   bottom – along / width,      V rises from outer to inner
            //   left   – across,             along / height, measured down from the top
            //   right  – 1 - across,         along / height, measured down from the top
            // Every section carries three vertices: outer edge, start of the fringe, inner edge.
            var vertices = new Vertex[sectionCount * 3];
            // Each section contributes its outer, fringe and inner points, at across 0, blendStart
            // and 1, so the texture's own fringe line lands on the geometric fringe.
            for (int i = 0; i < sectionCount; i++)
            {
                var section = sections[first + i];
                vertices[3 * i] = new Vertex
                {
                    position = new Vector3(section.Outer.x, section.Outer.y, Vertex.nearZ),
                    tint = Color.white, uv = Uv(edge, region, section.Along, 0f)
                };
                vertices[3 * i + 1] = new Vertex
                {
                    position = new Vector3(section.Fringe.x, section.Fringe.y, Vertex.nearZ),
                    tint = Color.white, uv = Uv(edge, region, section.Along, blendStart)
                };
                vertices[3 * i + 2] = new Vertex
                {
                    position = new Vector3(section.Inner.x, section.Inner.y, Vertex.nearZ),
                    tint = Color.white, uv = Uv(edge, region, section.Along, 1f)
                };
            }

            var indices = new ushort[(sectionCount - 1) * 12];
            int k = 0;
            // Between each section and the next, two triangles fill the outer band up to the
            // fringe and two fill the fringe up to the inner edge.
            for (int i = 0; i + 1 < sectionCount; i++)
            {
                int o = 3 * i, fringe = o + 1, inner = o + 2, n = o + 3, nf = o + 4, ni = o + 5;
                Triangle(vertices, indices, ref k, o, n, fringe);         // moulding, outer half
                Triangle(vertices, indices, ref k, fringe, n, nf);
                Triangle(vertices, indices, ref k, fringe, nf, inner);    // fringe, inner half
                Triangle(vertices, indices, ref k, inner, nf, ni);
            }

            mesh.SetAllVertices(vertices);
            mesh.SetAllIndices(indices);

            // Only the top and bottom walls blend; the rails end at the mitre and are covered
            // there by these blends.
            if (edge == FrameOutline.Edge.Top || edge == FrameOutline.Edge.Bottom)
            {
                // Carry this wall's texture around both of its corners onto the crossing walls,
                // fading it out, so the wood does not simply end at the mitre.
                BlendMoss(context, edge, texture, blendStart, last - 1, 1);
                BlendMoss(context, edge, texture, blendStart, first, -1);
            }
        }

        // Corner-to-corner: continues the wall's texture from its end section 'own' around the
        // corner onto the crossing wall (step +1 forward, -1 backward through the sections), fading
        // it out over MossBlend of arc. Nothing is drawn where the next section is cut by a keepout,
        // lies on the same wall, or does not meet this one at the corner.
        void BlendMoss(MeshGenerationContext context, FrameOutline.Edge edge, Texture2D texture, float fringeStart, int own, int step)
        {
            int count = sections.Count - 1;
            // Wraps any index into the ring of count distinct sections; with count 8, At(-1) is 7
            // and At(9) is 1.
            int At(int s) => ((s % count) + count) % count;
            var a = sections[At(own)];                          // this run's end section, at the corner
            var b = sections[At(own + step)];                   // first that can meet the crossing wall
            var prev = sections[At(own - step)];                // the section before it, to find which
                                                                // way the texture runs at this end
            if (b.Cut || b.Edge == edge) return;                // meets a keepout or doubles back on itself
            // The two sections must share an inner point to form a real corner, within a squared
            // distance of 1e-8.
            if ((b.Inner - a.Inner).sqrMagnitude > 1e-8f) return; // an end mid-frame: no corner to hide

            int direction = a.Along >= prev.Along ? 1 : -1;     // which way the texture continues
            int last = 1;                                     // ending wherever it runs out
            // Walks onto the crossing wall from b, adding inner-edge distance until MossBlend is
            // covered, a cut or a different wall is reached, or the ring is exhausted; last ends
            // as the number of sections the fade spans.
            for (float span = 0f; span < MossBlend && last < count; last++)
            {
                var sA = sections[At(own + last * step)];
                var s = sections[At(own + (last + 1) * step)];
                if (s.Cut || s.Edge != b.Edge) break;           // keepout, or the next wall
                span += Vector2.Distance(sA.Inner, s.Inner);
            }
            // A strip needs at least two sections to form a quad.
            if (last < 2) return;

            // Only the inner half, fringe to inner edge, is carried, as two vertices per section
            // and two triangles per pair.
            var mesh = context.Allocate(last * 2, (last - 1) * 6, texture);
            var vertices = new Vertex[last * 2];

            float distance = 0f;
            for (int i = 0; i < last; i++)
            {
                var s = sections[At(own + (i + 1) * step)];
                // Distance is measured along the crossing wall's inner edge, starting at zero at
                // the shared corner.
                if (i > 0) distance += Vector2.Distance(sections[At(own + i * step)].Inner, s.Inner);

                // The alpha eases from full at the corner to zero over MossBlend of arc, so there
                // is no hard seam where the carried texture stops.
                var tint = new Color(1f, 1f, 1f, 1f - Mathf.SmoothStep(0f, 1f,
                    distance / MossBlend));
                // The texture keeps running past the corner at the same rate, with positions still
                // mapped through this wall's edge in Uv.
                float along = a.Along + direction * distance;
                vertices[2 * i] = new Vertex
                {
                    position = new Vector3(s.Fringe.x, s.Fringe.y, Vertex.nearZ), tint = tint,
                    uv = Uv(edge, mesh.uvRegion, along, fringeStart)
                };
                vertices[2 * i + 1] = new Vertex
                {
                    position = new Vector3(s.Inner.x, s.Inner.y, Vertex.nearZ), tint = tint,
                    uv = Uv(edge, mesh.uvRegion, along, 1f)
                };
            }

            var indices = new ushort[(last - 1) * 6];
            int k = 0;
            for (int i = 0; i + 1 < last; i++)
            {
                int o = 2 * i, fringe = o + 1, n = o + 2, nf = o + 3;
                Triangle(vertices, indices, ref k, o, n, fringe);
                Triangle(vertices, indices, ref k, fringe, n, nf);
            }

            mesh.SetAllVertices(vertices);
            mesh.SetAllIndices(indices);
        }

        // Where along×across falls in a wall texture's own region.
        Vector2 Uv(FrameOutline.Edge edge, Rect region, float along, float across)
        {
            // Worked example: a non-lintel top at along = width / 2 and across = 0 gives (0.5, 1);
            // a left rail at along = height / 4 gives y = 0.75.
            var fraction = edge switch
            {
                FrameOutline.Edge.Top => new Vector2(
                    along / width, lintel ? across : 1f - across),
                FrameOutline.Edge.Bottom => new Vector2(along / width, across),
                FrameOutline.Edge.Left => new Vector2(across, 1f - along / height),
                _ => new Vector2(1f - across, 1f - along / height)  // FrameOutline.Edge.Right
            };
            // Clamping keeps the corner blends, whose along can run past 0 or the screen's width,
            // inside the texture's region.
            fraction.x = Mathf.Clamp01(fraction.x);
            fraction.y = Mathf.Clamp01(fraction.y);
            // The fraction is scaled into the mesh's uvRegion, so the coordinates stay valid where
            // the texture sits inside a larger atlas.
            return region.position + Vector2.Scale(fraction, region.size);
        }

        // Writes one triangle, ordering its last two indices by the sign of its area so every
        // triangle comes out with the same winding.
        static void Triangle(Vertex[] vertices, ushort[] indices, ref int k, int a, int b, int c)
        {
            var A = (Vector2)vertices[a].position;
            var B = (Vector2)vertices[b].position;
            var C = (Vector2)vertices[c].position;
            // The cross product of AB and AC; zero-area triangles keep the given order.
            float clockwise = (B.x - A.x) * (C.y - A.y) - (B.y - A.y) * (C.x - A.x);
            indices[k++] = (ushort)a;
            indices[k++] = (ushort)(clockwise >= 0f ? b : c);
            indices[k++] = (ushort)(clockwise >= 0f ? c : b);
        }
    }
}
