/*
 * Draws several HUD pieces as vector shapes and keeps a few small records that the HUD passes
 * around. Each drawn element hooks `generateVisualContent` and calls `MarkDirtyRepaint` only when
 * its inputs change, so a redraw costs nothing until state moves. `TeachLeader` takes world-space
 * rectangles through `Set`, pads and merges them, then in `Draw` converts them to local space,
 * cuts them out of a dim layer and links them to the card with lines. `PressSieve` decides picking
 * per point, so presses reach what lies beneath it only where its predicate allows. The gesture
 * painters stack a translucent halo pass under a bright pass for every stroke and head, so cues
 * read on any background.
 */
using NetJson = Newtonsoft.Json.Linq.JObject;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, Play.IFieldProjector
    {
        private sealed partial class GestureOverlayCanvas : VisualElement
        {
            /// <summary>
            /// Draws a vertical slider cue inside `band` at a clamped x, with optional end
            /// arrowheads, a three-layer track, a knob at mid-height and a pointer from `pillBox`.
            /// `right` says the pill lies left of the slider, and every size scales with `s`.
            /// </summary>
            private void DrawSlider(Painter2D p, Rect band, bool right, float s)
            {
                // A band a pixel or less on either side cannot hold a track, so nothing is drawn.
                if (band.width <= 1f || band.height <= 1f) return;

                var offset = FrameRadius * s;
                // The upper bound uses `Max` so `Clamp` never gets min above max. With s = 1, an
                // offset of 12, xMin 0 and xMax 20, the lower bound is 15 and the upper is max(15,
                // 5) = 15, so x = 15.
                var x = Mathf.Clamp(trackX, band.xMin + offset + 3f * s,
                                    Mathf.Max(band.xMin + offset + 3f * s, band.xMax - offset - 3f * s));
                var arm = 10f * s;
                var gap = 13f * s;
                var step = 7f * s;
                // `top` and `span` are both y coordinates, the upper and lower ends of the usable
                // track, and not a length.
                var top = band.yMin + arm;
                var span = band.yMax - arm;
                // With room for the arrowheads the track gets them; a band too short for
                // that stays a plain slider.
                if (span - top >= 2f * (gap + step) + 4f * offset)
                {
                    // Each head runs from a point `gap` inside the end out to the end itself, so
                    // the two point away from each other.
                    DrawArrow(p, new Vector2(x, top + gap), new Vector2(x, top), 2.6f * s, 8.4f * s,
                              Cream(0.98f));
                    DrawArrow(p, new Vector2(x, span - gap), new Vector2(x, span), 2.6f * s, 8.4f * s,
                              Cream(0.98f));
                    // The track is shortened past each head by `gap + step`, so its stroke stops
                    // short of the arrowheads.
                    top += gap + step;
                    span -= gap + step;
                }
                // A track shorter than the knob's diameter is dropped, along with the knob and
                // pointer, even when the arrowheads were already drawn.
                if (span - top < offset * 2f) return;

                // Both track ends are inset by 3.5·s from the shortened bounds.
                var a = new Vector2(x, top + 3.5f * s);
                var b = new Vector2(x, span - 3.5f * s);
                // Strokes the same segment each call, so the three calls below go from wide to
                // narrow and each later pass lands inside the one before.
                void Line(Color colour, float width)
                {
                    p.strokeColor = colour;
                    p.lineWidth = width;
                    p.BeginPath();
                    p.MoveTo(a);
                    p.LineTo(b);
                    p.Stroke();
                }
                Line(Halo(0.45f), 10.5f * s);
                Line(Cream(0.92f), 7f * s);
                // The dark core takes its alpha from the element's `alpha`, so it fades along with
                // the overlay.
                Line(new Color(0.13333334f, 0.101960786f, 0.07450981f, alpha), 4.6f * s);

                // The knob sits halfway along the track as it stands after any shortening for
                // arrowheads.
                var centre = new Vector2(x, (top + span) / 2f);
                p.fillColor = Halo(0.6f);
                p.BeginPath();
                // A halo disc 2.6·s wider than the knob and shifted down by
                // `ThenNowSweepSeconds`·s is filled before the knob, so it shows only around and
                // below it.
                p.Arc(centre + new Vector2(0f, ThenNowSweepSeconds * s), offset + 2.6f * s, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Fill();
                // A cream fill and then a gold stroke on the same circle give the knob its face
                // and rim.
                p.fillColor = Cream();
                p.BeginPath();
                p.Arc(centre, offset, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Fill();
                p.strokeColor = Gold();
                p.lineWidth = 2.6f * s;
                p.BeginPath();
                p.Arc(centre, offset, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Stroke();

                // A pill ten pixels wide or less draws no pointer arrow.
                if (pillBox.width <= 10f) return;
                // The pointer's height follows the pill's centre, held 16 unscaled pixels inside
                // the band.
                var reach = Mathf.Clamp(pillBox.center.y, band.yMin + 16f, band.yMax - 16f);
                // The pointer starts 6 px beyond the pill edge that faces the slider and stops
                // 20·s short of the track.
                var from = new Vector2(right ? pillBox.xMax + 6f : pillBox.xMin - 6f, reach);
                var to = new Vector2(right ? x - 20f * s : x + 20f * s, reach);
                // Too short a reach has nothing to say beyond the slider itself.
                if ((right ? to.x - from.x : from.x - to.x) >= 12f)
                    DrawArrow(p, from, to, BloomWidenSeconds * s, 9f * s);
            }

            /// <summary>
            /// The contact ring is drawn first, so the hand lies over it.
            /// </summary>
            private void DrawOneFingerHand(Painter2D p, Vector2 tip, float s)
            {
                DrawContactRing(p, tip, s);
                GestureHand.DrawPointing(p, tip, s, Halo(0.42f), Halo(), White(0.98f), Halo());
            }

            private void DrawTwoFingerHand(Painter2D p, Vector2 thumbTip, Vector2 indexTip, float s)
            {
                // Each touching fingertip gets its own ring before the two-finger hand is laid on
                // top.
                DrawContactRing(p, thumbTip, s);
                DrawContactRing(p, indexTip, s);
                GestureHand.DrawTwoFinger(p, thumbTip, indexTip, s, Halo(0.42f), Halo(), White(0.98f), Halo());
            }

            /// <summary>
            /// Strokes one circle twice, a wide halo and then a thin white line, so the ring keeps
            /// a soft edge.
            /// </summary>
            private void DrawContactRing(Painter2D p, Vector2 tip, float s)
            {
                p.strokeColor = Halo(0.74f);
                p.lineWidth = 5f * s;
                p.BeginPath();
                p.Arc(tip, 10.2f * s, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Stroke();
                p.strokeColor = White(0.9f);
                p.lineWidth = 2f * s;
                p.BeginPath();
                p.Arc(tip, 10.2f * s, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Stroke();
            }

            /// <summary>One headed cue: a straight shaft out to a filled head.</summary>
            private void DrawArrow(Painter2D p, Vector2 from, Vector2 to, float width, float headSize,
                                   Color? ink = null)
            {
                // Without `ink` the arrow is near-white.
                var colour = ink ?? White(0.98f);
                var delta = to - from;
                var length = delta.magnitude;
                // Arrows under 2 px are skipped, which also keeps the division below away from
                // zero.
                if (length < 2f) return;
                // `dir` is the unit heading and `n` is that heading turned a quarter, used to
                // spread the barbs sideways.
                var dir = delta / length;
                var n = new Vector2(-dir.y, dir.x);
                // The shaft ends 0.75·headSize back from the tip, inside the triangle whose base
                // is a full headSize back, so the stroke's end is covered by the head.
                var baseCentre = to - dir * (headSize * 0.75f);
                // The barbs sit headSize behind the tip, one on each side, spread by `headSize *
                // TendPitch`.
                var barb1 = to - dir * headSize + n * (headSize * TendPitch);
                var barb2 = to - dir * headSize - n * (headSize * TendPitch);

                // In the halo pass the shaft is 5 px wider. The head is also grown, with its tip
                // pushed forward by `JobBarLift` and its barbs moved back 1.6 and out 2.6 unscaled
                // pixels, so a rim shows round the ink head.
                p.strokeColor = Halo(0.84f);
                p.fillColor = Halo(0.84f);
                p.lineWidth = width + 5f;
                p.BeginPath();
                p.MoveTo(from);
                p.LineTo(baseCentre);
                p.Stroke();
                p.BeginPath();
                p.MoveTo(to + dir * JobBarLift);
                p.LineTo(barb1 - dir * 1.6f + n * 2.6f);
                p.LineTo(barb2 - dir * 1.6f - n * 2.6f);
                p.ClosePath();
                p.Fill();

                // The ink pass repeats the same geometry at true size over the halo.
                p.strokeColor = colour;
                p.fillColor = colour;
                p.lineWidth = width;
                p.BeginPath();
                p.MoveTo(from);
                p.LineTo(baseCentre);
                p.Stroke();
                p.BeginPath();
                p.MoveTo(to);
                p.LineTo(barb1);
                p.LineTo(barb2);
                p.ClosePath();
                p.Fill();
            }

            /// <summary>
            /// Draws an arc from `startDeg` to `endDeg` with a halo pass and a white pass, then a
            /// filled head at `endDeg`. The head is built the same way as in `DrawArrow`, except
            /// that it is always white.
            /// </summary>
            private void DrawArcArrow(Painter2D p, Vector2 c, float radius, float startDeg, float endDeg,
                                   float width, float headSize, bool clockwise)
            {
                // The halo first, then the white over it.
                p.strokeColor = Halo(0.84f);
                p.lineWidth = width + 5f;
                p.BeginPath();
                p.Arc(c, radius, Angle.Degrees(startDeg), Angle.Degrees(endDeg),
                      clockwise ? ArcDirection.Clockwise : ArcDirection.CounterClockwise);
                p.Stroke();
                p.strokeColor = White(0.98f);
                p.lineWidth = width;
                p.BeginPath();
                p.Arc(c, radius, Angle.Degrees(startDeg), Angle.Degrees(endDeg),
                      clockwise ? ArcDirection.Clockwise : ArcDirection.CounterClockwise);
                p.Stroke();

                // a filled head at the arc's end, pointing along its travel
                var end = endDeg * Mathf.Deg2Rad;
                var tip = c + new Vector2(Mathf.Cos(end), Mathf.Sin(end)) * radius;
                // (−sin, cos) is the tangent as the angle grows, which is clockwise travel in the
                // y-down panel. The opposite vector serves counter-clockwise travel. For example,
                // endDeg 0 with clockwise gives a tip at c + (radius, 0) pointing straight down.
                var dir = clockwise ? new Vector2(-Mathf.Sin(end), Mathf.Cos(end))
                                    : new Vector2(Mathf.Sin(end), -Mathf.Cos(end));
                var n = new Vector2(-dir.y, dir.x);
                var barb1 = tip - dir * headSize + n * (headSize * TendPitch);
                var barb2 = tip - dir * headSize - n * (headSize * TendPitch);
                // The halo head is enlarged with the same `JobBarLift`, 1.6 and 2.6 offsets as the
                // straight arrow's.
                p.fillColor = Halo(0.84f);
                p.BeginPath();
                p.MoveTo(tip + dir * JobBarLift);
                p.LineTo(barb1 - dir * 1.6f + n * 2.6f);
                p.LineTo(barb2 - dir * 1.6f - n * 2.6f);
                p.ClosePath();
                p.Fill();
                p.fillColor = White(0.98f);
                p.BeginPath();
                p.MoveTo(tip);
                p.LineTo(barb1);
                p.LineTo(barb2);
                p.ClosePath();
                p.Fill();
            }
        }

        /// <summary>
        /// A circular progress indicator: a dark full ring with a gold arc over it that starts at
        /// the top and grows clockwise by `Fraction`.
        /// </summary>
        private sealed class GrowthRing : VisualElement
        {
            public GrowthRing()
            {
                generateVisualContent += Draw;
            }

            private float fraction;

            public float Fraction
            {
                get => fraction;
                set
                {
                    // Changes under 0.002 are ignored, which avoids repaints from tiny per-frame
                    // updates. Going from 0.500 to 0.501 keeps 0.500 stored and does not repaint.
                    if (Mathf.Abs(value - fraction) < 0.002f) return;
                    fraction = value;
                    MarkDirtyRepaint();
                }
            }

            private void Draw(MeshGenerationContext context)
            {
                var p = context.painter2D;
                // The ring's centre uses `SolderaApproachMeters` on both axes, with a fixed radius of
                // 14.
                var c = new Vector2(SolderaApproachMeters, SolderaApproachMeters);
                p.lineWidth = 4f;
                p.lineCap = LineCap.Round;
                // The background ring is a full circle whose alpha is `TeachPaperFade`.
                p.strokeColor = new Color(0.08f, 0.16f, 0.12f, TeachPaperFade);
                p.BeginPath();
                p.Arc(c, 14f, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Stroke();
                // At zero or below, only the background ring shows.
                if (fraction <= 0f) return;
                p.strokeColor = new Color32(249, 223, 118, 255);
                p.BeginPath();
                // −90° is straight up in the y-down panel. A fraction of 0.25 sweeps from −90° to
                // 0°, a quarter turn from the top to the right.
                p.Arc(c, 14f, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * fraction));
                p.Stroke();
            }
        }

        /// <summary>
        /// Fills its parent with a dim layer that has rounded windows over the directed controls,
        /// and draws a line with an end dot from the instruction card to each window the card does
        /// not cover.
        /// </summary>
        private sealed class TeachLeader : VisualElement
        {
            /// <summary>
            /// The number of leader lines `Draw` will stroke, recomputed by every `Set`.
            /// </summary>
            public int Lines { get; private set; }

            /// <summary>The claimed regions, a little taller than each control so the
            /// dim's window has breathing room and the line joins onto the control it
            /// answers.</summary>
            public const float GapMargin = 12f;
            /// <summary>
            /// The largest corner radius a window may have. Smaller windows are limited by their
            /// own size instead.
            /// </summary>
            private const float GapCornerMost = 24f;
            private const float LineWidth = 2f;
            private const float DotRadius = 4f;

            /// <summary>
            /// A read-only view of the padded, merged windows in world space.
            /// </summary>
            public IReadOnlyList<Rect> Gaps => gaps;
            private readonly List<Rect> gaps = new List<Rect>();
            /// <summary>
            /// `layer`, `card` and `gaps` are in world space and are converted to local space only
            /// when drawing. `shown` is a 0–1 fade share.
            /// </summary>
            private Rect layer;
            private Rect card;
            private Color dim;
            private float shown;

            /// <summary>
            /// Absolute insets of zero stretch the element over its whole parent, so world
            /// rectangles map onto it directly.
            /// </summary>
            public TeachLeader()
            {
                name = "teach-leader";
                pickingMode = PickingMode.Ignore; // the teach demands the directed press and nothing else
                style.position = Position.Absolute;
                style.left = 0f;
                style.top = 0f;
                style.right = 0f;
                style.bottom = 0f;
                generateVisualContent += Draw;
            }

            /// <summary>
            /// Takes world-space rectangles, so callers must pass laid-out bounds. Each control is
            /// padded by `GapMargin` on every side: a control at (100, 50) sized 40×20 becomes (88,
            /// 38) sized 64×44.
            /// </summary>
            public void Set(Rect layerWorld, Rect cardWorld, List<Rect> controls, Color dimColor, float share)
            {
                layer = layerWorld;
                card = cardWorld;
                dim = dimColor;
                shown = Mathf.Clamp01(share);
                gaps.Clear();
                foreach (var target in controls)
                    gaps.Add(new Rect(target.xMin - GapMargin, target.yMin - GapMargin,
                                      target.width + GapMargin * 2f, target.height + GapMargin * 2f));
                // Overlapping regions merge (union of corners), so one control never
                // shows two lines.
                var merged = true;
                // After every merge the scan starts again, because the grown rectangle may now
                // overlap ones already passed. The loop ends on a full pass with no overlap.
                while (merged)
                {
                    merged = false;
                    for (var i = 0; i < gaps.Count && !merged; i++)
                    for (var j = i + 1; j < gaps.Count && !merged; j++)
                        if (gaps[i].Overlaps(gaps[j]))
                        {
                            // The union is written into slot i and j is removed, so i keeps its
                            // place and the list shrinks by one per merge.
                            gaps[i] = Rect.MinMaxRect(
                                Mathf.Min(gaps[i].xMin, gaps[j].xMin), Mathf.Min(gaps[i].yMin, gaps[j].yMin),
                                Mathf.Max(gaps[i].xMax, gaps[j].xMax), Mathf.Max(gaps[i].yMax, gaps[j].yMax));
                            gaps.RemoveAt(j);
                            merged = true;
                        }
                }
                // Only controls the card is not sitting over get a line.
                Lines = shown > 0.001f && card.width >= 1f
                    ? gaps.Count(gap => !gap.Overlaps(card))
                    : 0;
                // Always repaints, even when nothing changed, since the dim colour or share may
                // differ.
                MarkDirtyRepaint();
            }

            /// <summary>
            /// Draws the dim layer with its windows first, then the leader lines.
            /// </summary>
            private void Draw(MeshGenerationContext context)
            {
                var p = context.painter2D;
                // A dim that is fully transparent after the fade, or a layer not yet laid out,
                // skips the dim entirely.
                if (dim.a * shown > 0.001f && layer.width >= 1f)
                {
                    var localLayer = this.WorldToLocal(layer);
                    p.fillColor = new Color(dim.r, dim.g, dim.b, dim.a * shown);
                    p.BeginPath();
                    p.MoveTo(new Vector2(localLayer.xMin, localLayer.yMin));
                    p.LineTo(new Vector2(localLayer.xMax, localLayer.yMin));
                    p.LineTo(new Vector2(localLayer.xMax, localLayer.yMax));
                    p.LineTo(new Vector2(localLayer.xMin, localLayer.yMax));
                    p.ClosePath();
                    // Each window is added as a closed sub-path inside the layer's rectangle.
                    foreach (var gap in gaps)
                        RoundedRect(p, this.WorldToLocal(gap));
                    // Under odd-even filling, every window becomes a hole. Two overlapping windows
                    // would count their shared area three times and dim it again, which is why
                    // `Set` merges overlaps first.
                    p.Fill(FillRule.OddEven);
                }
                // No lines when the fade share is near zero, the card has no size, or the card
                // covers every window.
                if (Lines == 0) return;
                var cardLocal = this.WorldToLocal(card);
                var ink = new Color(Directive.Color.r, Directive.Color.g, Directive.Color.b, shown);
                p.strokeColor = ink;
                p.fillColor = ink;
                p.lineWidth = LineWidth;
                p.lineCap = LineCap.Round;
                foreach (var gap in gaps)
                {
                    // This uses the same overlap test as the `Lines` count, so the count and the
                    // drawn lines agree.
                    if (gap.Overlaps(card)) continue;
                    var local = this.WorldToLocal(gap);
                    // The line runs from the card's edge toward the window's centre to the
                    // window's edge toward the card's centre, and a dot marks the window end.
                    var from = Leave(cardLocal, local.center);
                    var to = Leave(local, cardLocal.center);
                    p.BeginPath();
                    p.MoveTo(from);
                    p.LineTo(to);
                    p.Stroke();
                    p.BeginPath();
                    p.Arc(to, DotRadius, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill();
                }
            }

            /// <summary>Where a line leaves one rectangle heading for another — its
            /// boundary along the centre-to-centre ray, so the line starts at the card's
            /// edge and ends at the control's rather than over either.</summary>
            private static Vector2 Leave(Rect r, Vector2 toward)
            {
                // Finds the fraction k of the way from the centre to `toward` where the ray first
                // meets the border. With a centre of (50, 50), xMax 100, yMax 70 and toward (250,
                // 90), kx = 0.25 and ky = 0.5, so it returns (100, 60).
                var o = r.center;
                var delta = toward - o;
                var k = 1f;
                if (delta.x > 0f) k = Mathf.Min(k, (r.xMax - o.x) / delta.x);
                else if (delta.x < 0f) k = Mathf.Min(k, (r.xMin - o.x) / delta.x);
                if (delta.y > 0f) k = Mathf.Min(k, (r.yMax - o.y) / delta.y);
                else if (delta.y < 0f) k = Mathf.Min(k, (r.yMin - o.y) / delta.y);
                // A target inside the rectangle leaves k at 1 and returns the target itself. A
                // target at the centre returns the centre.
                return o + delta * Mathf.Clamp01(k);
            }

            private static void RoundedRect(Painter2D p, Rect r)
            {
                // The corner radius is half the shorter side, capped at `GapCornerMost`, so a
                // 64×44 window gets 22. The method only adds a closed sub-path and leaves filling
                // to the caller.
                var cut = Mathf.Min(Mathf.Min(r.width, r.height) / 2f, GapCornerMost);
                p.MoveTo(new Vector2(r.xMin + cut, r.yMin));
                p.LineTo(new Vector2(r.xMax - cut, r.yMin));
                p.ArcTo(new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMin + cut), cut);
                p.LineTo(new Vector2(r.xMax, r.yMax - cut));
                p.ArcTo(new Vector2(r.xMax, r.yMax), new Vector2(r.xMax - cut, r.yMax), cut);
                p.LineTo(new Vector2(r.xMin + cut, r.yMax));
                p.ArcTo(new Vector2(r.xMin, r.yMax), new Vector2(r.xMin, r.yMax - cut), cut);
                p.LineTo(new Vector2(r.xMin, r.yMin + cut));
                p.ArcTo(new Vector2(r.xMin, r.yMin), new Vector2(r.xMin + cut, r.yMin), cut);
                p.ClosePath();
            }
        }

        /// <summary>A surface that lets through precisely the points its predicate
        /// names, in world space — so "this much of the control is showing" carries
        /// past a clip that follows the window's own geometry, without anything else
        /// on the screen even seeing a touch.</summary>
        private sealed class PressSieve : VisualElement
        {
            /// <summary>
            /// Gets a world-space point and returns true where the press should pass through.
            /// </summary>
            private readonly Func<Vector2, bool> passes;

            public PressSieve(Func<Vector2, bool> passes)
            {
                this.passes = passes;
            }

            public override bool ContainsPoint(Vector2 localPoint)
            {
                // Inside its own box the sieve claims every point the predicate rejects and
                // releases the ones it accepts, so picking falls through to what lies beneath.
                // Outside its box, `base` returns false first and the predicate is never called.
                return base.ContainsPoint(localPoint) && !passes(this.LocalToWorld(localPoint));
            }
        }

        /// <summary>A horizontal arrow, vector-drawn to the width the layout gives it,
        /// in the current ink.</summary>
        private sealed class ShotArrow : VisualElement
        {
            /// <summary>
            /// Height is the width times `TendPulseSeconds`, and a zero `flexShrink` stops the
            /// layout from squeezing it.
            /// </summary>
            public ShotArrow(float width)
            {
                name = "teach-shot-arrow";
                pickingMode = PickingMode.Ignore;
                style.width = width;
                style.height = width * TendPulseSeconds;
                style.marginLeft = style.marginRight = 6f;
                style.flexShrink = 0f;
                generateVisualContent += Draw;
            }

            /// <summary>
            /// The colour comes from the resolved `color` style, so the arrow follows the text ink
            /// set in styles.
            /// </summary>
            private void Draw(MeshGenerationContext context)
            {
                var box = contentRect;
                if (box.width < 4f || box.height < 4f) return;
                var p = context.painter2D;
                p.strokeColor = resolvedStyle.color;
                p.lineWidth = 3f;
                p.lineCap = LineCap.Round;
                p.lineJoin = LineJoin.Round;
                var mid = box.height / 2f;
                var tip = box.width - 3f;
                // The barb length fits both ways: at most 0.8 of half the height and a third of
                // the width. In a 40×20 box, mid is 10, the tip is at 37 and the barb is 8, so the
                // head runs from (29, 2) to (29, 18).
                var barb = Mathf.Min(mid * 0.8f, box.width / 3f);
                p.BeginPath();
                p.MoveTo(new Vector2(3f, mid));
                p.LineTo(new Vector2(tip, mid));
                p.Stroke();
                p.BeginPath();
                p.MoveTo(new Vector2(tip - barb, mid - barb));
                p.LineTo(new Vector2(tip, mid));
                p.LineTo(new Vector2(tip - barb, mid + barb));
                p.Stroke();
            }
        }
        private sealed class DecorStripParts
        {
            public VisualElement Root;
            public VisualElement Cursor;
            public readonly List<Button> Boxes = new List<Button>();
            public Button Test;
        }

        private sealed class DecorCatalogueView
        {
            public readonly Dictionary<string, Button> Tabs = new Dictionary<string, Button>();
            public VisualElement Tiles;
            public VisualElement Parent;
            public string Group;
            public Action Close;
            public bool Fit;
        }

        /// <summary>A decoration tile's identity: the item and, where it has one, the
        /// species.</summary>
        internal readonly struct DecorTileKey : IEquatable<DecorTileKey>
        {
            public readonly string Item;
            public readonly string Species;

            public DecorTileKey(string item, string species = null)
            {
                Item = item;
                Species = species;
            }

            /// <summary>
            /// Uses string equality, so two null species match and a key with a species never
            /// equals one without.
            /// </summary>
            public bool Same(string item, string species) => Item == item && Species == species;
            public bool Equals(DecorTileKey other) => Same(other.Item, other.Species);
            public override bool Equals(object other) => other is DecorTileKey key && Equals(key);
            /// <summary>
            /// Combines both fields, consistent with `Equals`, and either may be null.
            /// </summary>
            public override int GetHashCode() => HashCode.Combine(Item, Species);
        }

        /// <summary>One gameplay document: path, basename, SHA-256 of the bytes, any
        /// problem reading it, and its modification time.</summary>
        private sealed class GameplayFile
        {
            public string Path, Name, Sha256, Problem;
            public DateTime Modified;
            public byte[] Bytes;
        }

        private sealed class Dialog
        {
            public VisualElement Box;
            public string Backdrop;
            public Action OnClose;
            public Action Refresh;
            public Focusable Focus;
            public bool BlockEscape;

            /// <summary>A press anywhere outside the box closes it.</summary>
            public bool CloseOutside;

            public Action Tick;
            public VisualElement Holder;
            public string Parent;

            public Surface Surface;
            public float Applied = -1f;
        }
        private sealed class FocusChevron : VisualElement
        {
            private readonly int index;
            private bool left;

            /// <summary>
            /// `index` fixes where along the stagger this chevron sits, and it cannot change
            /// afterwards.
            /// </summary>
            public FocusChevron(int index)
            {
                this.index = index;
                pickingMode = PickingMode.Ignore;
                AddToClassList("focus-chevron");
                generateVisualContent += Draw;
            }

            /// <summary>
            /// Flipping direction repaints, and setting the same value does nothing.
            /// </summary>
            public bool Left
            {
                get => left;
                set
                {
                    if (value == left) return;
                    left = value;
                    MarkDirtyRepaint();
                }
            }

            private static readonly Color Edge = new Color(0.09f, 0.1f, 0.07f, 0.6f);

            private void Draw(MeshGenerationContext context)
            {
                var size = contentRect.width;
                // The negated test also rejects a NaN width, not only zero.
                if (!(size > 0f)) return;
                // Each chevron sits one step further along the stagger by its index.
                var centre = 0.49f - GestureFadeInSeconds * index;
                // A right-pointing chevron mirrors the left one across the box, and its back lies
                // `MobileReportSlideDuration` of the size behind the tip.
                var tipX = size * (left ? centre : 1f - centre);
                var backX = size * (left ? centre + MobileReportSlideDuration
                                        : 1f - centre - MobileReportSlideDuration);
                var p = context.painter2D;
                // An open three-point stroke from 19% down to the tip at mid-height and on to 81%,
                // in one shared path for both passes.
                void Path()
                {
                    p.BeginPath();
                    p.MoveTo(new Vector2(backX, size * 0.19f));
                    p.LineTo(new Vector2(tipX, size * 0.5f));
                    p.LineTo(new Vector2(backX, size * 0.81f));
                }
                p.lineJoin = LineJoin.Round;
                p.lineCap = LineCap.Round;
                // A dark, wider edge is stroked first and the `Directive.Color` line goes over it,
                // leaving a thin outline.
                p.strokeColor = Edge;
                p.lineWidth = size * 0.135f;
                Path();
                p.Stroke();
                p.strokeColor = Directive.Color;
                p.lineWidth = size * 0.085f;
                Path();
                p.Stroke();
            }
        }

        /// <summary>The Guard icon, drawn as vector lineart in the disc ink rather than
        /// shipped as a picture, so it sits crisply on whatever colour its button has.</summary>
        private sealed partial class GuardIcon : VisualElement
        {
            /// <summary>
            /// Never takes presses, so the button under it gets them.
            /// </summary>
            public GuardIcon()
            {
                pickingMode = PickingMode.Ignore;
                style.flexShrink = 0f;
                generateVisualContent += Draw;
                RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
                RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            }

            private void Draw(MeshGenerationContext context)
            {
                var p = context.painter2D;
                var box = contentRect;
                var u = Mathf.Min(box.width, box.height) / CloseXTouchDesktop; // grid cells, whatever the button's size
                // The drawing grid is centred on the box, so P(14, 14) lands on the box centre.
                var origin = new Vector2(box.center.x - 14f * u, box.center.y - 14f * u);
                Vector2 P(float x, float y) => origin + new Vector2(x, y) * u;

                // The stroke ink is looked up by its palette key at each draw.
                p.strokeColor = UiPalette.Color("disc-ink");
                p.lineCap = LineCap.Round;
                p.lineJoin = LineJoin.Round;

                // the body's outline, curved top and bottom
                p.lineWidth = 2.3f * u;
                // The walls run along x 6 and x 20. The top curve bows up to y 7 above ends at y
                // 9, and the bottom bows down to y 25 below ends at y 23.
                p.BeginPath();
                p.MoveTo(P(6f, 9f));
                p.LineTo(P(6f, 23f));
                p.BezierCurveTo(P(9f, 25f), P(17f, 25f), P(20f, 23f));
                p.LineTo(P(20f, 9f));
                p.BezierCurveTo(P(17f, 7f), P(9f, 7f), P(6f, 9f));
                p.Stroke();

                // ribs between the walls
                p.lineWidth = ThenNowSweepSeconds * u;
                // Eight crossing segments, each running from one wall or the top to the other wall
                // or the bottom.
                foreach (var (from, to) in new[]
                {
                    (P(6f, 14f), P(13f, 23.8f)), (P(6f, 20f), P(9f, 24.3f)),
                    (P(10f, 8.3f), P(20f, 21f)), (P(15.5f, 8f), P(20f, 14f)),
                    (P(20f, 14f), P(13f, 23.8f)), (P(20f, 20f), P(17f, 24.3f)),
                    (P(16f, 8.3f), P(6f, 21f)), (P(10.5f, 8f), P(6f, 14f)),
                })
                {
                    p.BeginPath();
                    p.MoveTo(from);
                    p.LineTo(to);
                    p.Stroke();
                }

                // the stem and its two curving tails
                p.lineWidth = 2f * u;
                p.BeginPath();
                p.MoveTo(P(13f, 10f));
                p.LineTo(P(13f, 3.5f));
                p.Stroke();
                p.BeginPath();
                p.MoveTo(P(13f, 6f));
                p.QuadraticCurveTo(P(9f, 5.5f), P(FrameRadius, 2.5f));
                p.Stroke();
                p.BeginPath();
                p.MoveTo(P(13f, 5f));
                p.QuadraticCurveTo(P(17f, 4.5f), P(17.5f, 1.5f));
                p.Stroke();

                // the upright and the base line
                p.lineWidth = 2.3f * u;
                p.BeginPath();
                p.MoveTo(P(24f, 5f));
                p.LineTo(P(24f, 26f));
                p.Stroke();
                p.BeginPath();
                p.MoveTo(P(3f, 26f));
                p.LineTo(P(27f, 26f));
                p.Stroke();
            }
        }
    }
}
