/*
 * The hand the gesture lessons draw over the field: a pointing hand whose index fingertip rests on
 * the touch point, and a two-finger hand whose thumb and index tips rest on two points. Each is
 * drawn as rounded strokes: first a soft halo, then the outline, then the fill, then the crease
 * lines, all scaled by s (the lesson's unit, 1 at the base size).
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public static class GestureHand
    {
        /// <summary>A pointing hand, its index fingertip at tip, the palm below and to the right.</summary>
        public static void DrawPointing(Painter2D p, Vector2 tip, float s, Color halo, Color outline, Color fill, Color line)
        {
            var knuckle = tip + new Vector2(4f, 30f) * s;
            var palm = knuckle + new Vector2(10f, 22f) * s;
            Draw(p, s, halo, outline, fill, line, palm, 17f, (tip, knuckle));
            // The folded fingers, as short creases across the palm.
            p.strokeColor = line;
            p.lineWidth = 1.4f * s;
            for (int i = 0; i < 3; i++)
            {
                p.BeginPath();
                p.MoveTo(palm + new Vector2(-2f + 6f * i, -10f) * s);
                p.LineTo(palm + new Vector2(2f + 6f * i, -4f) * s);
                p.Stroke();
            }
        }

        /// <summary>A hand with thumb and index apart, their tips at the two points, the palm
        /// beyond the pair.</summary>
        public static void DrawTwoFinger(Painter2D p, Vector2 thumbTip, Vector2 indexTip, float s, Color halo, Color outline, Color fill, Color line)
        {
            var middle = (thumbTip + indexTip) / 2f;
            var across = indexTip - thumbTip;
            var away = across.sqrMagnitude > 1e-6f ? new Vector2(across.y, -across.x).normalized : Vector2.up;
            if (away.y < 0f) away = -away;
            var palm = middle + away * 42f * s;
            Draw(p, s, halo, outline, fill, line, palm, 17f,
                (thumbTip, Vector2.Lerp(thumbTip, palm, 0.55f)), (indexTip, Vector2.Lerp(indexTip, palm, 0.55f)));
        }

        /// <summary>The palm disc and the fingers, each from its tip to its base, as layered
        /// round strokes.</summary>
        static void Draw(Painter2D p, float s, Color halo, Color outline, Color fill, Color line, Vector2 palm, float palmRadius,
            params (Vector2 tip, Vector2 root)[] fingers)
        {
            const float Finger = 11f;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            foreach (var (width, colour) in new[] { (Finger + 7f, halo), (Finger + 3f, outline), (Finger, fill) })
            {
                p.strokeColor = colour;
                p.lineWidth = width * s;
                foreach (var (tip, root) in fingers)
                {
                    p.BeginPath();
                    p.MoveTo(tip);
                    p.LineTo(root);
                    p.LineTo(palm);
                    p.Stroke();
                }
                p.fillColor = colour;
                p.BeginPath();
                p.Arc(palm, palmRadius * s + (width - Finger) * s / 2f, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Fill();
            }
            // Each fingertip's nail line.
            p.strokeColor = line;
            p.lineWidth = 1.2f * s;
            foreach (var (tip, root) in fingers)
            {
                var along = (root - tip).sqrMagnitude > 1e-6f ? (root - tip).normalized : Vector2.up;
                var side = new Vector2(-along.y, along.x);
                p.BeginPath();
                p.MoveTo(tip + along * 5f * s - side * 2.5f * s);
                p.LineTo(tip + along * 5f * s + side * 2.5f * s);
                p.Stroke();
            }
        }
    }
}
