/*
 * Turns a screen's rounded-corner shape into distances, in points, scaled by the corner radius.
 * Three cubic segments in radius units are sampled once, when the type is first used. Clearance
 * reads the cut's depth from those samples, and Inset, Outside and Cut all build on it.
 * SavedWorldRecovery only holds delegates for listing and reopening saved worlds, and they stay
 * null until a caller assigns them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
// ----------------------------------------------------------------------------
/// <summary>The hooks for listing saved worlds and reopening one.</summary>
public sealed class SavedWorldRecovery
{
    public Func<CancellationToken, Task<JArray>> List;
    public Func<string, CancellationToken, Task> Reopen;
    public Func<string, string> SiteName;
    public Action AfterReopen;
}

// ----------------------------------------------------------------------------
/// <summary>Measures against a screen's rounded corners: how deep the corner
/// cut lies at a given distance along an edge, and how far a point or box
/// lies past the rounded silhouette. The radius is in points.</summary>
public static class ScreenCorners
{
    /// <summary>Where the corner curve meets the straight edge, in radii.</summary>
    public const float Reach = 1.528665f;

    /// <summary>The margin, in points, that Inset keeps from the corner cut.</summary>
    public const float Tolerance = 1f;

    /// <summary>The corner curve's samples.</summary>
    private static readonly Vector2[] Curve = BuildCurve();

    private static Vector2[] BuildCurve()
    {
        // Three cubic segments from one edge round to the other, 48 samples
        // each.
        var segments = new[]
        {
            new[] { new Vector2(Reach, 0f), new Vector2(1.088493f, 0f),
                    new Vector2(0.868407f, 0f), new Vector2(0.631494f, 0.074911f) },
            new[] { new Vector2(0.631494f, 0.074911f), new Vector2(0.372824f, 0.169059f),
                    new Vector2(0.169059f, 0.372824f), new Vector2(0.074911f, 0.631494f) },
            new[] { new Vector2(0.074911f, 0.631494f), new Vector2(0f, 0.868407f),
                    new Vector2(0f, 1.088493f), new Vector2(0f, Reach) },
        };
        // Three segments of 48 samples, plus a closing point, make 145 samples.
        var samples = new Vector2[segments.Length * 48 + 1];
        for (int seg = 0; seg < segments.Length; seg++)
        {
            var c = segments[seg];
            for (int i = 0; i < 48; i++)
            {
                float t = i / 48f, u = 1f - t;
                samples[seg * 48 + i] = u*u*u * c[0] + 3f*u*u*t * c[1]
                    + 3f*u*t*t * c[2] + t*t*t * c[3];
            }
        }
        // The loop never reaches t = 1, so the last end point is written here.
        samples[samples.Length - 1] = new Vector2(0f, Reach);
        return samples;
    }

    /// <summary>How far in from a straight edge the corner cut sits at
    /// `across` points from the corner — the sampled curve interpolated
    /// between samples, or a quarter circle of the radius where that is
    /// deeper.</summary>
    public static float Clearance(float radius, float across)
    {
        // Written this way, the check returns 0 for NaN as well as for a zero or negative radius.
        if (!(radius > 0f)) return 0f;
        // At or past Reach radii from the corner, the edge is straight and there is no cut.
        if (across >= Reach * radius) return 0f;
        if (across <= 0f) return Reach * radius;
        float u = across / radius;
        float curveY = Reach;
        // The samples' x runs down from Reach, so the search looks for the pair that brackets u
        // and stops at the first match.
        for (int i = 1; i < Curve.Length; i++)
        {
            var low = Curve[i - 1];
            var high = Curve[i];
            if (u <= low.x && u >= high.x)
            {
                // When the pair's x values coincide, t is 0, which avoids dividing by zero.
                float t = low.x - high.x > 1e-6f ? (low.x - u) / (low.x - high.x) : 0f;
                curveY = Mathf.Lerp(low.y, high.y, t);
                break;
            }
        }
        // For radius 40 and across 20, u is 0.5 and the circle depth is 1 - √0.75 ≈ 0.134, or
        // about 5.4 points.
        float along = across >= radius ? 0f
            : 1f - Mathf.Sqrt(Mathf.Max(0f, 1f - (1f - u) * (1f - u)));
        return Mathf.Max(curveY, along) * radius;
    }

    /// <summary>The inset against the corner cut at `other` points along the
    /// edge, kept <see cref="Tolerance"/> clear of it.</summary>
    public static float Inset(float radius, float other) => Mathf.Max(
        0f, Mathf.Min(Clearance(radius, other + Tolerance),
                      Clearance(radius, other) - Tolerance));

    /// <summary>How far a point lies past `screen`'s rounded silhouette, in
    /// points; zero for a point inside it.</summary>
    public static float Outside(Vector2 point, Rect screen, float radius)
    {
        if (!(radius > 0f)) return 0f;
        // Negative values mean the point lies past a straight edge, and that overshoot is returned
        // directly.
        float insideX = Mathf.Min(point.x - screen.xMin, screen.xMax - point.x);
        float insideY = Mathf.Min(point.y - screen.yMin, screen.yMax - point.y);
        if (insideX < 0f || insideY < 0f) return Mathf.Max(-insideX, -insideY);
        // Near a corner, each axis is tested against the cut at the other axis's distance, and the
        // smaller excess is kept. At a screen corner, both terms come to Reach * radius.
        return Mathf.Max(0f, Mathf.Min(
            Clearance(radius, insideX) - insideY,
            Clearance(radius, insideY) - insideX));
    }

    /// <summary>The deepest a box's corner lies past `screen`'s silhouette.</summary>
    public static float Cut(Rect box, Rect screen, float radius)
    {
        // Only the box's four corners are tested, and the worst one sets the result.
        if (!(radius > 0f)) return 0f;
        return Mathf.Max(
            Mathf.Max(Outside(new Vector2(box.xMin, box.yMin), screen, radius),
                      Outside(new Vector2(box.xMax, box.yMin), screen, radius)),
            Mathf.Max(Outside(new Vector2(box.xMin, box.yMax), screen, radius),
                      Outside(new Vector2(box.xMax, box.yMax), screen, radius)));
    }
}
// ----------------------------------------------------------------------------
}
