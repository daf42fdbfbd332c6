/*
 * Draws the brush mode's hex-and-plus icon with Painter2D, in a fixed-size element that ignores
 * the pointer. Set switches the fill and asks for a repaint, and the drawing scales a 24-point
 * design grid to the element's width.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>The brush (add-hexes) mode's icon: a pointy-top hex, filled with the theme's green
    /// while the mode is on and faintly otherwise, with a plus at its upper right. Drawn with a
    /// Painter2D, so it stays sharp at any size.</summary>
    public sealed class BrushHexIcon : VisualElement
    {
        /// <summary>
        /// Starts false, so a new icon draws unfilled until Set(true).
        /// </summary>
        private bool on;

        /// <summary>The theme's green at full alpha; the off icon fills with it at 0.22.</summary>
        public static readonly Color Glow = new Color(0.25f, 1f, 0.3f, 1f);
        private static readonly Color Edge = new Color32(0x1C, 0x73, 0x22, 255);

        /// <summary>The hex's centre in the icon's 24-point grid.</summary>
        public static readonly Vector2 HexCentre = new Vector2(12, 12);

        public BrushHexIcon(float points)
        {
            this.style.width = points;
            this.style.height = points;
            // Ignores picking, so clicks reach whatever lies under the icon.
            this.pickingMode = PickingMode.Ignore;
            this.generateVisualContent += Draw;
        }

        public void Set(bool isOn)
        {
            // Skipping an unchanged state avoids a needless repaint.
            if (isOn == on) return;
            on = isOn;
            MarkDirtyRepaint();
        }

        /// <summary>Whether the icon is drawn filled.</summary>
        public bool Filled => on;

        /// <summary>The hex's centre in panel coordinates.</summary>
        public Vector2 HexCentreOnPanel => this.LocalToWorld(HexCentre * (contentRect.width / 24f));

        /// <summary>Whether the icon sits on a cream surface; the plus then takes the disc's colours.</summary>
        public bool OnCream { get; set; }

        private void Draw(MeshGenerationContext context)
        {
            var p = context.painter2D;
            // Scale from the 24-point grid: a 48-point icon gives s = 2, so the hex's 8.2 radius
            // becomes 16.4.
            float s = contentRect.width / 24f;
            p.lineJoin = LineJoin.Round;
            p.lineCap = LineCap.Round;
            float cx = HexCentre.x, cy = HexCentre.y;
            // Six corners start at the top (angle π/2) and sit π/3 apart. y subtracts the sine
            // because panel y grows downward, which gives a pointy-top hex.
            void Hex() { p.BeginPath(); for (int i = 0; i < 6; i++) { var a = Mathf.PI / 2 + i * Mathf.PI / 3; var v = new Vector2((cx + Mathf.Cos(a) * 8.2f) * s, (cy - Mathf.Sin(a) * 8.2f) * s); if (i == 0) p.MoveTo(v); else p.LineTo(v); } p.ClosePath(); }
            void Plus(Color colour, float width) { p.strokeColor = colour; p.lineWidth = width * s; p.BeginPath(); p.MoveTo(new Vector2(16 * s, 4.6f * s)); p.LineTo(new Vector2(22.8f * s, 4.6f * s)); p.Stroke(); p.BeginPath(); p.MoveTo(new Vector2(19.4f * s, 1.1999998f * s)); p.LineTo(new Vector2(19.4f * s, 8f * s)); p.Stroke(); }
            p.fillColor = on ? Glow : new Color(Glow.r, Glow.g, Glow.b, 0.22f);
            Hex();
            p.Fill();
            p.strokeColor = Edge;
            p.lineWidth = 2.6f * s;
            Hex();
            p.Stroke();
            // Off state only: a thin green line drawn along the middle of the dark edge.
            if (!on) { p.strokeColor = Glow; p.lineWidth = 1.1f * s; Hex(); p.Stroke(); }
            // On cream the plus is drawn twice, a wide disc-fill stroke under a narrow disc-ink
            // one, so it reads as an outlined plus.
            if (OnCream) { Plus(UiPalette.Color("disc-fill"), 4.4f); Plus(UiPalette.Color("disc-ink"), 2.2f); }
            else Plus((Color)new Color32(0xF3, 0xE3, 0xB0, 255), 2.2f);
        }
    }
}
