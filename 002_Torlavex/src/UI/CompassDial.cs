/*
 * Draws a small 3D compass needle of six points and eight triangles, turned by the inverse of the
 * camera rotation and flattened onto a 64-unit square, with an "N" label kept beside its north
 * tip. SetCamera stores the rotation and calls PlaceNorth and a repaint. Draw projects every
 * vertex, sorts the faces by mean depth and fills them in that order, adding a faint ring when not
 * on cream. PlaceNorth sends the tip through the same Fit and Project as Draw, so label and needle
 * stay aligned after a resize, a camera turn or a cream switch.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// A compass dial: a small 3D needle turned with the camera, plus an "N" label.
    public sealed class CompassDial : VisualElement
    {
        // The needle's six points. Each face is three indices plus its opaque fill.
        private static readonly Vector3[] Vertices =
        {
            new(0, 0, -1), new(-0.25f, 0, 0), new(0, 0.18f, 0),
            new(0.25f, 0, 0), new(0, 0, 1), new(0, -0.08f, 0),
        };
        /// <summary>
        /// Vertex 0 is the north tip (z = -1) and vertex 4 the south tip (z = 1). The four faces
        /// that use vertex 0 form the north half and the four that use vertex 4 the south half,
        /// each half in its own shades.
        /// </summary>
        private static readonly (int[] t, Color32 fill)[] Faces =
        {
            (new[] {0, 1, 2}, new Color32(237, 112, 104, 255)), (new[] {0, 2, 3}, new Color32(184, 57, 60, 255)),
            (new[] {4, 2, 1}, new Color32(243, 233, 216, 255)), (new[] {4, 3, 2}, new Color32(169, 185, 188, 255)),
            (new[] {0, 5, 1}, new Color32(134, 43, 53, 255)), (new[] {0, 3, 5}, new Color32(163, 61, 68, 255)),
            (new[] {4, 1, 5}, new Color32(113, 135, 141, 255)), (new[] {4, 5, 3}, new Color32(135, 157, 161, 255)),
        };

        private readonly Label north;
        /// <summary>
        /// Starts false, matching the non-cream label styling the constructor applies.
        /// </summary>
        private bool onCream;

        /// Distance of the N label from the dial's centre on cream, before scaling.
        private const float NorthOnRim = 8.8f;
        // Element width the cream layout is measured against, and the cream label's font size.
        private const float CreamDrawnAt = 28f;
        private const float CreamNorthFont = 8f;

        public bool OnCream
        {
            get => onCream;
            set
            {
                // Skipping an unchanged value avoids restyling the label and repainting.
                if (onCream == value)
                {
                    return;
                }
                onCream = value;
                north.EnableInClassList("compass-north-cream", value);
                north.style.fontSize = value ? CreamNorthFont : 7f;
                // StyleKeyword.Null removes the inline colour, so on cream the compass-north-cream
                // class decides the label colour.
                north.style.color = value
                    ? StyleKeyword.Null
                    : new StyleColor(new Color32(240, 152, 141, 255));
                // Cream mode changes the tip distance and the label size, so the label has to be
                // placed again.
                PlaceNorth();
                MarkDirtyRepaint();
            }
        }

        public CompassDial()
        {
            AddToClassList("compass-dial");
            // The dial and its label let pointer events pass through to elements underneath.
            pickingMode = PickingMode.Ignore;
            // Positioned absolutely against this element; PlaceNorth sets where.
            north = new Label("N") { pickingMode = PickingMode.Ignore };
            north.AddToClassList("w6");
            north.style.position = Position.Absolute;
            north.style.fontSize = 7;
            north.style.color = new StyleColor(new Color32(240, 152, 141, 255));
            north.style.unityTextAlign = TextAnchor.MiddleCenter;
            north.style.width = 12;
            north.style.height = 10;
            Add(north);
            generateVisualContent += Draw;
            // The label's position depends on contentRect, so it is recomputed after every layout
            // change.
            RegisterCallback<GeometryChangedEvent>(_ => PlaceNorth());
        }

        public void SetCamera(Quaternion cameraRotation)
        {
            // Quaternion.== is approximate: a tiny change must not repaint the dial.
            if (cameraRotation == rotation)
            {
                return;
            }
            rotation = cameraRotation;
            PlaceNorth();
            MarkDirtyRepaint();
        }

        private Quaternion rotation = Quaternion.identity;

        /// The dial is drawn in a 64x64 space; the smaller side of the element sets the scale
        /// and the drawing is centred in it.
        private (float scale, Vector2 offset) Fit()
        {
            // Falls back to 56 by 64 before layout; that gives scale 0.875 and offset (0, 4), so
            // the 56-unit drawing sits centred vertically.
            float size = contentRect.width > 0 ? contentRect.width : 56;
            float height = contentRect.height > 0 ? contentRect.height : 64;
            float scale = Mathf.Min(size, height) / 64f;
            return (scale, new Vector2((size - 64 * scale) / 2, (height - 64 * scale) / 2));
        }

        private void PlaceNorth()
        {
            (float scale, Vector2 offset) = Fit();
            // The needle's north tip through the same projection the dial draws with.
            Vector3 tip = Project(new Vector3(0, 0, onCream ? -1f : -1.34f));
            Vector2 at = offset + new Vector2(tip.x, tip.y) * scale;
            // On cream the label scales with the element's width against 28; a 56-wide dial gives
            // local 2, so the label is 24 by 20 with a font of 16.
            float local = onCream && resolvedStyle.width > 0 ? resolvedStyle.width / CreamDrawnAt : 1f;
            if (onCream)
            {
                // On cream the label sits at a fixed distance from the centre, in the tip's direction.
                Vector2 centre = offset + Vector2.one * 32 * scale;
                Vector2 delta = at - centre;
                // If the tip projects almost onto the centre (squared distance 0.01 or less) there
                // is no usable direction, so the label goes straight down from the centre.
                at = centre + (delta.sqrMagnitude > 0.01f ? delta.normalized : Vector2.down)
                    * NorthOnRim * local;
                north.style.fontSize = CreamNorthFont * local;
            }
            // left/top is the label's top-left corner, so centre it by hand.
            north.style.width = 12 * local;
            north.style.height = 10 * local;
            // Subtracting half the label's width and height centres it on the target point.
            north.style.left = at.x - 6 * local;
            north.style.top = at.y - 5 * local;
        }

        // Into the camera's frame (z mirrored), then onto the 64-unit space centred at 32.
        private Vector3 Project(Vector3 browser)
        {
            // z is negated first, then the inverse camera rotation is applied; the result's x and
            // y are scaled by 22 around 32, with y flipped for downward screen coordinates. With
            // the identity rotation the north tip (0, 0, -1) lands at (32, 32, -1) and (-0.25, 0,
            // 0) at (26.5, 32, 0).
            Vector3 tile = Quaternion.Inverse(rotation) * new Vector3(browser.x, browser.y, -browser.z);
            return new Vector3(32 + tile.x * 22, 32 - tile.y * 22, -tile.z);
        }

        private void Draw(MeshGenerationContext context)
        {
            (float scale, Vector2 offset) = Fit();
            Vector2 At(Vector3 p) => offset + new Vector2(p.x, p.y) * scale;
            // On cream the needle paints at half size and the ring drops out.
            float needle = onCream ? 0.5f : 1f;
            // The needle is scaled before projection, so on cream it also turns about the same
            // centre.
            Vector3[] rotated = System.Array.ConvertAll(Vertices, v => Project(v * needle));
            // Faces are painted back to front by their mean depth.
            int[] order = { 0, 1, 2, 3, 4, 5, 6, 7 };
            var depth = new float[Faces.Length];
            for (int i = 0; i < Faces.Length; i++)
            {
                order[i] = i;
                foreach (int t in Faces[i].t)
                {
                    // Each face's depth is the average of its three projected z values.
                    depth[i] += rotated[t].z / 3f;
                }
            }
            // Ascending order paints faces with smaller z first, so faces with larger z are
            // painted later and cover them.
            System.Array.Sort(order, (a, b) => depth[a].CompareTo(depth[b]));
            var painter = context.painter2D;
            if (!onCream)
            {
                // Ring: a 48-segment circle of radius 1.12, lowered by 0.12.
                painter.strokeColor = new Color(0.7686275f, 0.80784315f, 0.83137256f, 0.35f);
                painter.lineWidth = 0.7f * scale;
                painter.BeginPath();
                for (int i = 0; i < 48; i++)
                {
                    // Steps of pi/24 over 48 points go once around the full circle.
                    float t = i * Mathf.PI / 24f;
                    Vector2 at = At(Project(new Vector3(Mathf.Cos(t) * 1.12f, -0.12f, Mathf.Sin(t) * 1.12f)));
                    if (i == 0) painter.MoveTo(at); else painter.LineTo(at);
                }
                painter.ClosePath();
                painter.Stroke();
            }
            painter.lineWidth = 0.3f * scale;
            painter.lineJoin = LineJoin.Round;
            foreach (int i in order)
            {
                var (t, fill) = Faces[i];
                painter.fillColor = fill;
                // Each triangle is also stroked in its own fill colour, which widens it by half
                // the line width along every edge.
                painter.strokeColor = fill;
                painter.BeginPath();
                painter.MoveTo(At(rotated[t[0]]));
                painter.LineTo(At(rotated[t[1]]));
                painter.LineTo(At(rotated[t[2]]));
                painter.ClosePath();
                painter.Fill();
                painter.Stroke();
            }
        }
    }
}
